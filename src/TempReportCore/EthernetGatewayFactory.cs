/*
 * Finds gateways on the local network from UDP broadcasts and exchanges framed request and reply
 * messages with them over TCP. The Listener thread records each gateway heard on PingPort in a
 * shared holder keyed by MAC. ManagerWorker drops entries that have been silent for over 20 s.
 * PromtListenerWorker passes unsolicited prompt messages from PromtPort to the handler given to
 * the base class. SendMessage picks the most recently heard entry for a MAC, connects to DataPort,
 * sends an escaped, CRC-checked frame, and reads frames until one echoes the request's first two
 * bytes, forwarding any prompts that arrive in between. The holder object itself is the lock for
 * every thread that touches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using TempReport.API;
using System.Threading;
using System.Net.Sockets;

namespace TempReportCore
{
  public class EthernetGatewayFactory : GatewayFactory
  {
    /// <summary>
    /// UDP port on which Listener receives gateway announcement packets.
    /// </summary>
    public const int PingPort = 16300;
    /// <summary>
    /// UDP port that PromtListenerWorker binds to receive prompt messages.
    /// </summary>
    public const int PromtPort = 17300;
    /// <summary>
    /// TCP port that SendMessage connects to for each request and reply exchange.
    /// </summary>
    public const int DataPort = 17301;
    public const int PromtPort2 = 17302;

    /// <summary>
    /// Set by UsedCanceledNotification and cleared at the start of each SendMessage; the receive
    /// loop checks it after each pass and stops waiting once it is set.
    /// </summary>
    bool isCancelRequested;

    public override void UsedCanceledNotification()
    {
      isCancelRequested = true;
    }

    public class GatewayRSSI
    {
      public int Current { get; set; }
      public int Min { get; set; }
      public int Max { get; set; }
      public int Avg { get; set; }

      /// <summary>
      /// Reads data[offset] to data[offset+3] as signed bytes, so 0xB5 (181) becomes 181-256 = -75;
      /// throws if offset+3 is outside the array.
      /// </summary>
      public GatewayRSSI(byte []data, int offset)
      {
        Current = (sbyte)data[offset];
        Min = (sbyte)data[offset+1];
        Max = (sbyte)data[offset+2];
        Avg = (sbyte)data[offset+3];
      }
    }

    /// <summary>
    /// One gateway entry, updated in place by Listener each time its announcement arrives; LastPing
    /// drives expiry in ManagerWorker and freshness in IsAvailable.
    /// </summary>
    public class GatewayInfo
    {
      public String MacAddress { get; set; }
      public System.Net.IPAddress IPAddress { get; set; }
      public DateTime LastPing { get; set; }
      /// <summary>
      /// Set only when an entry is first created from the second packet type; entries from the
      /// first type keep zero.
      /// </summary>
      public uint InternalLoggerSerial { get; set; }

      public GatewayRSSI RSSI { get; set; }
    }

    /// <summary>
    /// Returns this factory type whatever MAC is passed.
    /// </summary>
    public override Type GetCurrentGatewayClass(string mac)
    {
      return typeof(EthernetGatewayFactory);
    }

    /// <summary>
    /// Virtual gateways holder is used to manage a gateway list
    /// </summary>
    class VirtualGatewayHolder
    {
      /// <summary>
      /// Dynamic entries, the only ones Add and Remove touch; Listener adds them and ManagerWorker
      /// expires them.
      /// </summary>
      Dictionary<String, GatewayInfo> gateways = new Dictionary<string, GatewayInfo>();

      /// <summary>
      /// Static entries; a lookup through TryGetValue sets their LastPing to now, so they read as
      /// just heard.
      /// </summary>
      Dictionary<String, GatewayInfo> staticGateways = new Dictionary<string, GatewayInfo>();

      public VirtualGatewayHolder() { }

      /// <summary>
      /// True if the key is in either dictionary.
      /// </summary>
      public bool ContainsKey(String key)
      {
        return
          staticGateways.ContainsKey(key) |
          gateways.ContainsKey(key);
      }

      public int Count
      {
        get { return gateways.Count + staticGateways.Count; }
      }

      public void Add(String key, GatewayInfo value)
      {
        gateways.Add(key, value);
      }

      /// <summary>
      /// Removes only a dynamic entry; if the key exists only as a static entry, nothing is removed
      /// and false is returned.
      /// </summary>
      public bool Remove(String key)
      {
        return gateways.Remove(key);
      }

      /// <summary>
      /// A dynamic entry wins over a static one with the same key; a static hit also has its
      /// LastPing refreshed as a side effect, so IsAvailable sees it as fresh.
      /// </summary>
      public bool TryGetValue(String key, out GatewayInfo value)
      {
        // 1. try get dynamic gateway
        if (gateways.TryGetValue(key, out value))
          return true;

        // 2. try get static gateway
        if (staticGateways.TryGetValue(key, out value))
        {
          value.LastPing = DateTime.Now;
          return true;
        }

        return false;
      }

      /// <summary>
      /// Goes through TryGetValue, so it refreshes static entries too and throws a plain Exception
      /// for an absent key; Listener calls it only after ContainsKey, while holding the lock.
      /// </summary>
      public GatewayInfo this[String key]
      {
        get
        {
          GatewayInfo tmp;
          if (TryGetValue(key, out tmp))
            return tmp;
          else
            throw new Exception("Item not found");
        }
      }

      /// <summary>
      /// Lazy iterator over both dictionaries, static first; it yields the stored entries without
      /// refreshing LastPing, and the dictionaries must not change while it is being enumerated.
      /// </summary>
      public IEnumerable<KeyValuePair<String, GatewayInfo>> Values
      {
        get
        {
          foreach (var kv in staticGateways)
            yield return kv;
          foreach (var kv in gateways)
            yield return kv;
        }
      }

    }

    /// <summary>
    /// Shared by the three worker threads and by callers; every access below locks on this object.
    /// </summary>
    VirtualGatewayHolder gateways = new VirtualGatewayHolder();

    Thread listenerThread = null;
    Thread managerThread = null;
    Thread promtListenerThread = null;

    /// <summary>
    /// Starts the three workers immediately; as background threads they do not keep the process
    /// alive, and nothing here stops them.
    /// </summary>
    public EthernetGatewayFactory(GatewayFactory.OnPromtMessageEventHandler promtHandler)
      : base (promtHandler)
    {
      listenerThread = new Thread(Listener);
      listenerThread.IsBackground = true;
      listenerThread.Start();

      managerThread = new Thread(ManagerWorker);
      managerThread.IsBackground = true;
      managerThread.Start();

      promtListenerThread = new Thread(PromtListenerWorker);
      promtListenerThread.IsBackground = true;
      promtListenerThread.Start();
    }

    /// <summary>
    /// Lazy: the database is queried only when enumeration begins. Yields only registered gateways
    /// with no IP address set, named "(LAN) " followed by the stored name, or by the MAC when the
    /// name is empty.
    /// </summary>
    public override IEnumerable<RegisteredGatewayInfo> GetInfo()
    {
      var list = TempReport.API.PlugIns.Database.getGateways();
      foreach (var gwi in list)
        if (string.IsNullOrEmpty(gwi.IPAddress))
        {
          RegisteredGatewayInfo info = new RegisteredGatewayInfo();
          info.Mac = gwi.MAC;

          if (String.IsNullOrEmpty(gwi.Name))
            info.Name = "(LAN) " + gwi.MAC;
          else
            info.Name = "(LAN) " + gwi.Name;

          info.Factory = this;

          yield return info;
        }
    }

    /// <summary>
    /// True only when the MAC has an entry heard within the last 60 seconds.
    /// </summary>
    public override bool IsAvailable(String mac)
    {
      lock (gateways)
      {
        if (gateways.Count == 0)
          return false;

        GatewayInfo gi = null;
        if (gateways.TryGetValue(mac, out gi))
        {
          if (gi.LastPing.AddSeconds(60) > DateTime.Now)
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Formats the six bytes starting at offset as 12 uppercase hex digits with no separators, the
    /// form used as the gateway key; throws if the array holds fewer than offset+6 bytes.
    /// </summary>
    static String DecodeMac(Byte[] data, int offset)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", data[offset + 0], data[offset + 1], data[offset + 2], data[offset + 3], data[offset + 4], data[offset + 5]);
      return sb.ToString();
    }

    /// <summary>
    /// Every 5 seconds, under the lock, deletes entries whose LastPing is more than 20 000 ms old.
    /// </summary>
    void ManagerWorker()
    {
      while (true)
      {
        lock (gateways)
        {
          bool changed = false;
          // Remove expired dynamic gateways
          do
          {
            changed = false;
            // Removing an entry while enumerating would invalidate the enumerator, so each removal
            // breaks out and the do-while restarts the scan until a pass finds no expired entry.
            foreach (var gwi in gateways.Values)
              if (DateTime.Now.Subtract(gwi.Value.LastPing).TotalMilliseconds > 20000)
              {
                changed = true;
                gateways.Remove(gwi.Key);
                break;
              }
          } while (changed);

          // Log
          foreach (var gwi in gateways.Values)
          {
            if (gwi.Value.RSSI != null)
            {
              var rssi = gwi.Value.RSSI;
              String strLog = String.Format(", RSSI = {0} ( {1} , {2} , {3} )", rssi.Current, rssi.Min, rssi.Max, rssi.Avg);
            }
          }
        }
        Thread.Sleep(5000);
      }
    }

    /// <summary>
    /// Returns false as soon as one element is seen, so at most the first element is enumerated;
    /// null and empty both give true.
    /// </summary>
    public static bool IsNullOrEmpty<T>(IEnumerable<T> source)
    {
      if (source != null)
      {
        foreach (T item in source)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Polls the database every 3 s, ignoring errors, until it lists at least one gateway; only
    /// then binds the UDP port and starts receiving, and it keeps receiving forever.
    /// </summary>
    void Listener()
    {
      while (true)
      {
        try
        {
          var list = TempReport.API.PlugIns.Database.getGateways();
          if (!IsNullOrEmpty(list))
            break;
        }
        catch
        {
        }
        Thread.Sleep(3000);
      }

      var client = new System.Net.Sockets.UdpClient(PingPort);

      while (true)
      {
        try
        {
          client.EnableBroadcast = true;
          
          // Receive overwrites endPoint with the sender's address, which becomes the gateway's
          // IPAddress.
          System.Net.IPEndPoint endPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, PingPort);
          byte[] data = client.Receive(ref endPoint);

          // Only the 4-byte header length is checked here; a packet too short to hold the MAC at
          // bytes 4..9 makes DecodeMac throw, and the catch below absorbs it with a 1 s pause.
          if (data != null && data.Length >= 4)
          {
            if (data[0] == 0x55 && data[1] == 0xC7 && data[2] == 0xB8 && data[3] == 0x23)
            {
              String mac = DecodeMac(data, 4);

              // decode RSSI - 15.05.2019
              GatewayRSSI rssi = null;
              // 4+6+4+4+6 = 24 bytes are needed because the signal block is read from offset
              // 4+6+4+6 = 20 through byte 23.
              if (data.Length >= 4 + 6 + 4 + 4 + 6)
              {
                rssi = new GatewayRSSI(data, 4 + 6 + 4 + 6);
              }
              lock (gateways)
              {
                // Known MAC: time and address are refreshed in place, and RSSI is overwritten,
                // becoming null when this packet was too short to carry it.
                if (gateways.ContainsKey(mac))
                {
                  gateways[mac].LastPing = DateTime.Now;
                  gateways[mac].IPAddress = endPoint.Address;
                  // Added - 16.05.2019
                  gateways[mac].RSSI = rssi;
                }
                else
                {
                  GatewayInfo info = new GatewayInfo();
                  info.MacAddress = mac;
                  info.LastPing = DateTime.Now;
                  info.IPAddress = endPoint.Address;
                  info.InternalLoggerSerial = 0;
                  info.RSSI = rssi;
                  gateways.Add(mac, info);
                }
              }
            }
            else if (data[0] == 0xC7 && data[1] == 0x55 && data[2] == 0xB8 && data[3] == 0x23)
            {
              // Second packet type: the MAC again comes from bytes 4..9, but the serial (decoded
              // from data starting at 21) is read only when the entry is new, so a known gateway
              // keeps its first value.
              uint serial = 0;
              String mac = DecodeMac(data, 4);
              lock (gateways)
              {
                if (gateways.ContainsKey(mac))
                {
                  gateways[mac].LastPing = DateTime.Now;
                  gateways[mac].IPAddress = endPoint.Address;
                }
                else
                {
                  GatewayInfo info = new GatewayInfo();
                  info.MacAddress = mac;
                  info.LastPing = DateTime.Now;
                  info.IPAddress = endPoint.Address;
                  ZenlaVo.Lib.Utilities.PICUDID2SerialNumber(data, 21, 15, out serial);
                  info.InternalLoggerSerial = serial;
                  gateways.Add(mac, info);
                }
              }
            }
          }
        }
        catch
        {
          // Any failure, including a malformed packet, pauses for 1 s, and the loop keeps
          // receiving on the same client.
          Thread.Sleep(1000);
        }
      }
    }

    void PromtListenerWorker()
    {
      var client = new System.Net.Sockets.UdpClient(PromtPort);

      while (true)
      {
        try
        {
          client.EnableBroadcast = true;

          // The broadcast address is only a placeholder; Receive replaces it with the sender and
          // does not filter senders by it.
          System.Net.IPEndPoint endPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, PromtPort);
          byte[] data = client.Receive(ref endPoint);

          if (data != null && promtHandler != null)
          {
            var decoded = DecodeMessage(new List<byte>(data));

            // Count > 2 ensures bytes remain after the first two are dropped; only frames whose
            // second byte is 0x4B go to the handler.
            if (decoded != null && decoded.Count > 2 && decoded[1] == 0x4B)
            {
              decoded.RemoveAt(0);
              decoded.RemoveAt(0);
              promtHandler.Invoke(decoded);
            }
          }
        }
        catch
        {
          Thread.Sleep(1000);
        }
      }
    }

    /// <summary>
    /// Undoes the escaping done by EncodeMessage. Byte 27 followed by 4, 5, 6 or 7 becomes 27, 27
    /// 27, 43 or 43 43. The pair 27 2 discards everything collected so far, so the output starts
    /// after the last start marker. The pair 27 3 is skipped without ending the scan, and any other
    /// code gives null. The result still carries the two CRC bytes, so the bytes 1B 02 41 1B 04 1B
    /// 03 decode to 41 1B.
    /// </summary>
    static List<byte> DecodeMessage(List<byte> currentMessage)
    {
      List<byte> decodedMessage = new List<byte>();

      // Decode message
      // Remove start and end blocks
      var e = currentMessage.GetEnumerator();
      while (e.MoveNext())
      {
        if (e.Current == 27)
        {
          e.MoveNext();
          switch (e.Current)
          {
            case 3:
              break;
            case 2:
              decodedMessage.Clear();
              break;
            case 4:
              decodedMessage.Add(27);
              break;
            case 5:
              decodedMessage.Add(27);
              decodedMessage.Add(27);
              break;
            case 6:
              decodedMessage.Add(43);
              break;
            case 7:
              decodedMessage.Add(43);
              decodedMessage.Add(43);
              break;
            default:
              // Error
              // e.Current must be the specified code from above
              return null;
          }
        }
        else
        {
          decodedMessage.Add(e.Current);
        }
      }
      return decodedMessage;
    }

    /// <summary>
    /// Builds the frame 27 2, then the escaped payload plus CRC, then 27 3. The CRC is CRC-16 with
    /// polynomial 0x1021, starting at 0xFFFF, processed most significant bit first and appended
    /// high byte first. The CRC bytes are added to the caller's own list, so data is changed by
    /// this call.
    /// </summary>
    public static List<byte> EncodeMessage(List<byte> data)
    {
      List<byte> encoded = new List<byte>();
      encoded.Add(27);
      encoded.Add(2);

      UInt16 crc = 0xFFFF;
      foreach (var b in data)
      {
        crc ^= (UInt16)(b << 8);
        for (int i = 0; i < 8; ++i)
        {
          crc = (UInt16)(((crc & 0x8000) == 0x8000) ? ((crc << 1) ^ 0x1021) : (crc << 1));
        }
      }
      data.Add((byte)((crc & 0xFF00) >> 8));
      data.Add((byte)(crc & 0x00FF));

      // Appending the CRC guarantees data is non-empty, so this first MoveNext always succeeds.
      var en = data.GetEnumerator();
      en.MoveNext();
      bool hasNext;

      // A lone 27 becomes 27 4, a pair 27 27 becomes 27 5, a lone 43 becomes 27 6 and a pair 43 43
      // becomes 27 7; other bytes pass through. For example, 27 27 27 becomes 27 5 27 4. As a
      // result, 27 appears in the output only as the first byte of a pair, so 27 3 marks the end
      // without ambiguity.
      while (true)
      {
        switch (en.Current)
        {
          case 27:
            hasNext = en.MoveNext();
            if (hasNext && en.Current == 27)
            {
              encoded.Add(27);
              encoded.Add(5);
            }
            else
            {
              encoded.Add(27);
              encoded.Add(4);
              // The enumerator already sits on the following byte, so continue handles it without
              // the MoveNext at the bottom.
              if (hasNext) continue;
            }
            break;
          case 43:
            hasNext = en.MoveNext();
            if (hasNext && en.Current == 43)
            {
              encoded.Add(27);
              encoded.Add(7);
            }
            else
            {
              encoded.Add(27);
              encoded.Add(6);
              if (hasNext) continue;
            }
            break;
          default:
            encoded.Add(en.Current);
            break;
        }

        if (!en.MoveNext())
          break;
      }

      encoded.Add(27);
      encoded.Add(3);

      return encoded;
    }

    /// <summary>
    /// Requires dataToSend to hold at least the nonce and command bytes, since the reply is
    /// recognised by echoing both. Returns the reply without CRC or nonce, so it starts with the
    /// command byte. Returns null after 10 s of silence, on cancellation or on a receive error.
    /// Throws TimeoutException when no entry matches or when connecting or sending fails.
    /// </summary>
    public override List<byte> SendMessage(string mac, List<byte> dataToSend)
    {
      isCancelRequested = false;

      GatewayInfo gwi = null;

      lock (gateways)
      {
        // Among static and dynamic entries, keeps the one with exactly this MAC string that was
        // heard most recently.
        foreach (var kv in gateways.Values)
        {
          if (kv.Value.MacAddress.Equals(mac))
          {
            if (gwi == null)
            {
              gwi = kv.Value;
            }
            else if (kv.Value.LastPing > gwi.LastPing)
            {
              gwi = kv.Value;
            }
          }
        }
      }

      if (gwi == null)
        throw new TimeoutException("Ethernet gateway not found.");

      Socket client = new Socket(gwi.IPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      
      var nonce = dataToSend[0];
      var command = dataToSend[1];

      try
      {
        // The connect attempt is limited to 4 seconds; any failure here, including the timeout
        // thrown inside, leaves the method as a TimeoutException.
        var asyncResult = client.BeginConnect(gwi.IPAddress, DataPort, null, null);

        TCPLog.Write("----------------------------------------------------------------------------------------------------------------------------------------------------");
        TCPLog.Write("Connecting to " + gwi.IPAddress.ToString());

        if (!asyncResult.AsyncWaitHandle.WaitOne(4000, true))
        {
          try
          {
            TCPLog.Write("Connection Failed, closing ...");
            client.Close();
            TCPLog.Write("Closed");
          }
          catch { }
          throw new TimeoutException("Unable to contact the gateway. (TCP connection failed)");
        }

        TCPLog.Write("Connected");
      }
      catch
      {
        throw new TimeoutException("Unable to contact the gateway. (TCP connection failed)");
      }
      try
      {
        // Each blocking Receive waits up to 10 s; a timeout raises an exception that ends the read
        // loop below through its catch.
        client.ReceiveTimeout = 10000;
        client.SendTimeout = 6000;

        dataToSend = StaticIPGatewayFactory.EncodeMessage(dataToSend);

        TCPLog.Write("Sending message ... " + dataToSend.Count + " bytes : " + EthernetGatewayFactory.ToHexString(dataToSend.ToArray(), dataToSend.Count));

        client.Send(dataToSend.ToArray());

        TCPLog.Write("Sent");
      }
      catch (Exception)
      {
        try
        {
          TCPLog.Write("Sending Failed, closing ...");
          client.Close();
          TCPLog.Write("Closed");
        }
        catch { }
        throw new TimeoutException("Unable to send message to the gateway.");
      }

      // tail holds the last two bytes received as a 16-bit value, so a marker split across two
      // Receive calls is still found.
      var buffer = new Byte[1024];
      var currentMessage = new List<byte>();
      int tail = 0;

      // Inactivity timer, restarted on every non-empty receive and after each prompt; the loop
      // gives up after 10 s without either.
      var watch = new System.Diagnostics.Stopwatch();
      watch.Start();

      while (true)
      {
        try
        {
          if (!client.Connected)
            continue;

          var bytes = client.Receive(buffer);

          if (bytes > 0)
          {
            TCPLog.Write("Received " + bytes + " bytes : " + EthernetGatewayFactory.ToHexString(buffer, bytes));
            watch.Reset();
            watch.Start();
          }
          else
            Thread.Sleep(100);

          // Example: the bytes 1B then 03 make tail 0x??1B, masked to 0x001B, then 0x1B03, which
          // ends the frame.
          for (int i = 0; i < bytes; ++i)
          {
            // Add next byte
            tail = tail << 8;
            tail |= buffer[i];
            tail &= 0xFFFF;
            currentMessage.Add(buffer[i]);

            // End of message received
            if (tail == 0x1B03)
            {
              // The bytes collected since the last start marker are decoded; frames that are null,
              // shorter than 2 bytes or fail the CRC are dropped, and reading continues.
              TCPLog.Write("Found EndOfMessage bytes. Decoding ...");
              var decoded = DecodeMessage(currentMessage);
              if (decoded == null)
              {
                TCPLog.Write("Received message is null");
                currentMessage.Clear();
              }
              else if (decoded.Count < 2)
              {
                TCPLog.Write("Received message is to small");
                currentMessage.Clear();
              }
              else
              {
                int length = decoded.Count;
                // The CRC over all but the last two bytes is compared with those two bytes read
                // high byte first, the order in which EncodeMessage appends them.
                UInt16 calculatedCRC = USB3GatewayFactory.Usb3GatewayFactory.CalculateCRC(decoded, length - 2);
                UInt16 receivedCRC = (UInt16)(
                  (decoded[length - 2] << 8) +
                  (decoded[length - 1]));

                if (calculatedCRC != receivedCRC)
                {
                  TCPLog.Write("Received message have wrong CRC.");
                  currentMessage.Clear();
                }
                else
                {
                  // remove crc
                  decoded.RemoveAt(decoded.Count - 1);
                  decoded.RemoveAt(decoded.Count - 1);

                  // A frame with matching nonce and command is the reply; the socket is closed
                  // before it is returned.
                  if (decoded[0] == nonce && decoded[1] == command)
                  {
                    try
                    {
                      TCPLog.Write("Received message is requested one. Closing port ...");
                      client.Close();
                      TCPLog.Write("Closed");
                    }
                    catch { }
                    // Skip first byte
                    decoded.RemoveAt(0);

                    return decoded;
                  }
                  else if (decoded[1] == 0x4B)
                  {
                    // A prompt goes to the handler without its first two bytes and restarts the
                    // inactivity timer; any other non-matching frame is ignored, and
                    // currentMessage is left until the next 27 2 resets it.
                    TCPLog.Write("Received message is PROMT. Processing ...");
                    if (promtHandler != null)
                    {
                      decoded.RemoveAt(0);
                      decoded.RemoveAt(0);
                      promtHandler.Invoke(decoded);
                    }

                    watch.Reset();
                    watch.Start();

                    TCPLog.Write("Promt processed.");
                  }
                }
              }
            }
            else if (tail == 0x1B02)
            {
              // New message detected
              // Clear current data
              currentMessage.Clear();
              // Add start of message bytes
              currentMessage.Add(27);
              // Restarting on 27 2 discards any partial or ignored frame before the new one
              // begins.
              currentMessage.Add(2);
            }

            // Caps the buffer at 2048 bytes when no end marker arrives.
            if (currentMessage.Count > 2048)
              currentMessage.Clear();
          }

          if (watch.ElapsedMilliseconds > 10000)
            break;

          // Cancellation is noticed only between receives, so it can take up to the 10 s receive
          // timeout to act.
          if (isCancelRequested)
            break;
        }
        catch
        {
          break;
        }
      }

      try
      {
        TCPLog.Write("Closing port ...");
        client.Close();
        TCPLog.Write("Closed");
      }
      catch { }

      return null;
    }

    /// <summary>
    /// Hex of only the first length bytes, with no separators, so log lines show just the bytes
    /// received out of a larger buffer; throws if length exceeds the array.
    /// </summary>
    public static string ToHexString(byte[] array, int length)
    {
      StringBuilder hex = new StringBuilder(length * 2);
      for (int i = 0; i < length; ++i)
        hex.AppendFormat("{0:X2}", array[i]);
      return hex.ToString();
    }

    /// <summary>
    /// Appends timestamped lines to the file named by the TCPLog app setting, and writes nothing
    /// when that setting is absent. Each call rereads the setting and reopens the file, and every
    /// error is swallowed so logging cannot break communication.
    /// </summary>
    public static class TCPLog
    {
      public static void Write(string message)
      {
        try
        {
          string path = System.Configuration.ConfigurationManager.AppSettings["TCPLog"];
          if (path == null)
            return;
          string strLog = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "  :  " + message + Environment.NewLine;
          System.IO.File.AppendAllText(path, strLog);
        }
        catch
        {
        }
      }
    }
  }
}
