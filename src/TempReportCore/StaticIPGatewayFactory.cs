/*
 * Keeps a table of gateways reachable over TCP at IP addresses stored in the database, and
 * exchanges framed messages with them on DataPort. The constructor starts two endless background
 * threads: Listener probes each stored IP and adds, refreshes or removes its entry, and
 * ManagerWorker drops entries not pinged for 60 seconds. IsAvailable and SendMessage read the same
 * table, and every access to it locks the holder object. SendMessage wraps the payload with
 * EncodeMessage, then reads bytes until DecodeMessage yields a CRC-valid frame whose first two
 * bytes match the request, passing 'K' frames to the prompt handler meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using TempReport.API.PlugIns;
using USBGatewayFactory;
using System.Diagnostics;
using USB3GatewayFactory;
using TempReport.API;
using System.Net;

namespace TempReportCore
{
    public class StaticIPGatewayFactory : GatewayFactory
    {
        /// <summary>
        /// Used both by Listener's reachability probe and by the connection SendMessage opens, so a
        /// gateway counts as present only while this port accepts connections.
        /// </summary>
        public const int DataPort = 17301;

        /// <summary>
        /// Set from another thread by UsedCanceledNotification and cleared at the start of each
        /// SendMessage, so only a cancel that arrives while a reply is awaited ends the receive
        /// loop.
        /// </summary>
        private bool isCancelRequested = false;

        public override void UsedCanceledNotification()
        {
            this.isCancelRequested = true;
        }

        /// <summary>
        /// Returns this factory's type for every mac, without consulting the table.
        /// </summary>
        public override Type GetCurrentGatewayClass(string mac)
        {
            return typeof(StaticIPGatewayFactory);
        }

        /// <summary>
        /// Each instance starts its own Listener and ManagerWorker; both loop forever, and as
        /// background threads they do not keep the process alive.
        /// </summary>
        public StaticIPGatewayFactory(GatewayFactory.OnPromtMessageEventHandler promtHandler)
            :base(promtHandler)
        {
            this.listenerThread = new Thread(Listener);
            this.listenerThread.IsBackground = true;
            this.listenerThread.Start();

            this.managerThread = new Thread(ManagerWorker);
            this.managerThread.IsBackground = true;
            this.managerThread.Start();
        }

        /// <summary>
        /// Also the lock object: Listener, ManagerWorker, IsAvailable and SendMessage all lock it
        /// before reading or changing entries.
        /// </summary>
        private VirtualGatewayHolder gateways = new VirtualGatewayHolder();

        /// <summary>
        /// Two tables behind one lookup: ContainsKey, Count, TryGetValue, the indexer and Values
        /// see both, while Add and Remove change only the dynamic table. It does no locking itself;
        /// callers lock the instance.
        /// </summary>
        private class VirtualGatewayHolder
        {
            private Dictionary<string, GatewayInfo> gateways = new Dictionary<string, GatewayInfo>();
            private Dictionary<string, GatewayInfo> staticGateways = new Dictionary<string, GatewayInfo>();

            public bool ContainsKey(string key)
            {
                return (staticGateways.ContainsKey(key) || gateways.ContainsKey(key));
            }

            public int Count
            {
                get
                {
                    return (gateways.Count + staticGateways.Count);
                }
            }

            public void Add(string key, GatewayInfo value)
            {
                gateways.Add(key, value);
            }

            public bool Remove(string key)
            {
                return gateways.Remove(key);
            }

            /// <summary>
            /// The dynamic table is checked first, so a key present in both returns the dynamic
            /// entry. A static hit stamps LastPing with the current time, so IsAvailable finds
            /// static entries fresh.
            /// </summary>
            public bool TryGetValue(string key, out GatewayInfo value)
            {
                if (gateways.TryGetValue(key, out value))
                {
                    return true;
                }
                else
                {
                    if (staticGateways.TryGetValue(key, out value))
                    {
                        value.LastPing = DateTime.Now;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Get-only; callers change an entry by setting properties on the returned object. A
            /// miss throws a plain Exception rather than KeyNotFoundException.
            /// </summary>
            public GatewayInfo this[string key]
            {
                get
                {
                    GatewayInfo gwInfo;
                    if (this.TryGetValue(key, out gwInfo))
                    {
                        return gwInfo;
                    }
                    throw new Exception("Item not found");
                }
            }


            /// <summary>
            /// Yields the live dictionary entries, static ones first, so callers must not Add or
            /// Remove while iterating.
            /// </summary>
            public IEnumerable<KeyValuePair<string, GatewayInfo>> Values
            {
                get 
                {
                    foreach (var entry in this.staticGateways)
                    {
                        yield return entry;
                    }
                    
                    foreach (var entry in this.gateways)
                    {
                        yield return entry;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by reference between the table and its users; Listener updates LastPing and
        /// IPAddress in place under the lock.
        /// </summary>
        public class GatewayInfo
        {
            public string MacAddress { get; set; }
            public IPAddress IPAddress { get; set; }
            public DateTime LastPing { get; set; }
        }

        private Thread managerThread;

        private Thread listenerThread;

        /// <summary>
        /// Lists every database gateway with a non-empty IPAddress string, reachable or not,
        /// without touching the table. Enumeration is lazy, so the database is read only when the
        /// caller iterates.
        /// </summary>
        public override IEnumerable<RegisteredGatewayInfo> GetInfo()
        {


            foreach (TempReport.API.GatewayInfo gw in Database.getGateways())
            {
                if (string.IsNullOrEmpty(gw.IPAddress))
                {
                    continue;
                }
                RegisteredGatewayInfo rgi = new RegisteredGatewayInfo();

                rgi.Mac = gw.MAC;
                // A gateway named Lab is listed as "(Static IP) Lab"; one with no name shows its
                // MAC after the same prefix.
                if (string.IsNullOrEmpty(gw.Name))
                {
                    rgi.Name = "(Static IP) " + gw.MAC;
                }
                else
                {
                    rgi.Name = "(Static IP) " + gw.Name;
                }

                rgi.Factory = this;

                yield return rgi;
            }
        }

        /// <summary>
        /// True only for an entry whose LastPing is less than 60 seconds old; since Listener stamps
        /// each reachable gateway on every pass, this normally means its last probe succeeded.
        /// </summary>
        public override bool IsAvailable(string mac)
        {
            lock (gateways)
            {
                if (gateways.Count == 0)
                {
                    return false;
                }

                GatewayInfo gi = null;
                if (gateways.TryGetValue(mac, out gi))
                {
                    if (gi.LastPing.AddSeconds(60) > DateTime.Now)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the TCP connect completes within timeout milliseconds and
        /// EndConnect does not throw; a timeout, a refusal or any other exception gives false.
        /// </summary>
        public static bool IsServerUp(string server, int port, int timeout)
        {
            bool isUp;
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    var ar = tcp.BeginConnect(server, port, null, null);
                    System.Threading.WaitHandle wh = ar.AsyncWaitHandle;
                    try
                    {
                        if (!wh.WaitOne(TimeSpan.FromMilliseconds(timeout), false))
                        {
                            // The connect has not finished: closing ends it without waiting for
                            // the OS timeout, and the catch below turns this into false. The wait
                            // lets the ended connect signal its handle before finally closes it.
                            tcp.Close();
                            wh.WaitOne(TimeSpan.FromMilliseconds(timeout), false);
                            throw new SocketException();
                        }

                        // Set before EndConnect, but a refused or failed connect makes EndConnect
                        // throw and the catch replaces it with false.
                        isUp = true;
                        tcp.EndConnect(ar);
                    }
                    finally
                    {
                        wh.Close();
                    }
                }
            }
            catch
            {
                isUp = false;
            }

            return isUp;
        }

        /// <summary>
        /// Runs in two phases: it first waits for the database to return at least one gateway, then
        /// probes that list forever.
        /// </summary>
        private void Listener()
        {
            IEnumerable<TempReport.API.GatewayInfo> gws = null;

            while (true)
            {
                try
                {
                    gws = Database.getGateways();
                    // Database errors and an empty list are both retried every 3 seconds. The list
                    // read here is the one every later pass iterates.
                    if (!IsNullOrEmpty(gws))
                    {
                        break;
                    }

                }
                catch
                {
                }
                Thread.Sleep(3000);
            }
            while (true)
            {
                try
                {

                    foreach (TempReport.API.GatewayInfo gw in gws)
                    {
                        IPAddress ip = null;
                        // Entries whose IPAddress string is empty or does not parse are skipped
                        // and never enter the table.
                        if (string.IsNullOrEmpty(gw.IPAddress) || !IPAddress.TryParse(gw.IPAddress, out ip))
                        {
                            continue;
                        }
                        // The probe runs outside the lock, so the 5 second timeout of a silent
                        // gateway does not block IsAvailable or SendMessage.
                        if (!IsServerUp(gw.IPAddress, DataPort, 5000))
                        {
                            // A gateway that stops answering leaves the table at once, without
                            // waiting for ManagerWorker's 60 second expiry.
                            lock (gateways)
                            {
                                if (gateways.ContainsKey(gw.MAC))
                                {
                                    gateways.Remove(gw.MAC);
                                }
                            }
                            continue;
                        }
                        lock (gateways)
                        {
                            // An existing entry is refreshed in place, so a changed IP takes
                            // effect; otherwise a new entry keyed by MAC is created.
                            if (gateways.ContainsKey(gw.MAC))
                            {
                                gateways[gw.MAC].LastPing = DateTime.Now;
                                gateways[gw.MAC].IPAddress = ip; 
                            }
                            else
                            {
                                GatewayInfo gi = new GatewayInfo();
                                gi.MacAddress = gw.MAC;
                                gi.LastPing = DateTime.Now;
                                gi.IPAddress = ip;

                                gateways.Add(gw.MAC, gi);
                            }
                        }
                    }
                }
                catch
                {
                    // After an error the rest of the pass is abandoned and the thread waits these
                    // 20 seconds plus the usual 10 before the next pass.
                    Thread.Sleep(20000);
                }
               
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Formats six bytes starting at offset as twelve uppercase hex digits, for example 0A 1B
        /// 2C 3D 4E 5F becomes "0A1B2C3D4E5F"; offset plus 5 must lie inside data.
        /// </summary>
        private static String DecodeMac(byte[] data, int offset)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", data[0 + offset], data[1 + offset], data[2 + offset], data[3 + offset], data[4 + offset], data[5 + offset]);
            return sb.ToString();
        }

        /// <summary>
        /// Removes dynamic entries whose last ping is older than 60 seconds, the window IsAvailable
        /// allows, so it removes only gateways that IsAvailable already reports as gone. A listener
        /// pass takes 10 seconds, 5 more for each gateway that does not answer and 20 more after an
        /// error.
        /// </summary>
        private void ManagerWorker()
        {
            while (true)
            {
                lock (gateways)
                {
                    bool removed;
                    // Each removal breaks out and starts a fresh enumeration, so the dictionary is
                    // never changed while enumerated; the loop ends on the first pass that finds
                    // no entry older than 60 seconds.
                    do
                    {
                        removed = false;
                        foreach (KeyValuePair<string, GatewayInfo> kv in gateways.Values)
                        {
                            if (DateTime.Now.Subtract(kv.Value.LastPing).TotalMilliseconds > 60000)
                            {
                                removed = true;
                                gateways.Remove(kv.Key);
                                break;
                            }
                        }
                    } while (removed);
                }
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Returns true for null or for a sequence with no elements; it reads at most one element,
        /// so a lazy sequence is not fully enumerated.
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
        /// Undoes the escaping of EncodeMessage: ESC 02 discards everything decoded so far, ESC 03
        /// is skipped, ESC 04 and 05 give one and two 1B bytes, ESC 06 and 07 one and two 2B bytes,
        /// and ESC followed by any other byte returns null. For example 1B 02 41 1B 04 1B 03
        /// decodes to 41 1B. The CRC bytes stay in the result.
        /// </summary>
        public static List<byte> DecodeMessage(List<byte> currentMessage)
        {
            List<byte> decodedMessage = new List<byte>();
            List<byte>.Enumerator enumerator = currentMessage.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (enumerator.Current == 0x1B) //ESC
                {
                    enumerator.MoveNext();
                    switch (enumerator.Current)
                    {
                        case 0x03: //only last byte
                            continue;

                        case 0x02:
                            decodedMessage.Clear();
                            continue;

                        case 0x04:
                            decodedMessage.Add(0x1B);
                            continue;
                        case 0x05:
                            decodedMessage.Add(0x1B);
                            decodedMessage.Add(0x1B);
                            continue;
                        case 0x06:
                            decodedMessage.Add(0x2B);
                            continue;
                        case 0x07:
                            decodedMessage.Add(0x2B);
                            decodedMessage.Add(0x2B);
                            continue;
                        default:
                            return null;
                    }
                }
                else
                {
                    decodedMessage.Add(enumerator.Current);
                }
            }
            return decodedMessage;
        }

        /// <summary>
        /// Frames data as ESC 02, the escaped payload and CRC, then ESC 03, the layout
        /// DecodeMessage and the receive loop in SendMessage expect.
        /// </summary>
        public static List<byte> EncodeMessage(List<byte> data)
        {
            List<byte> encodedMsg = new List<byte>();
            encodedMsg.Add(0x1B);
            encodedMsg.Add(0x02);

            // A 16-bit CRC with polynomial 0x1021 and start value 0xFFFF, processed most
            // significant bit first, with no final XOR.
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= (ushort)(b << 8);

                for (int i = 0; i < 8; i++)
                {
                    crc = (ushort)(((crc & 0x8000) == 0x8000) ? (crc << 1) ^ 0x1021 : (crc << 1));
                }
            }

            // The CRC is written high byte first; these Adds lengthen the list the caller passed
            // in, and they ensure data is never empty when the escape loop starts.
            data.Add((byte)((crc & 0xFF00) >> 8));
            data.Add((byte)(crc & 0xFF));
            
            // A pair of equal 1B or 2B bytes becomes one two-byte escape, and a single one becomes
            // its own escape. When the byte after a single 1B or 2B has already been read, advance
            // is false, so the loop handles that byte next without moving past it. For example 1B
            // 1B 1B 41 encodes as 1B 05 1B 04 41.
            List<byte>.Enumerator enumerator = data.GetEnumerator();
            enumerator.MoveNext();
            bool advance;
            do
            {
                advance = true;
                bool hasNext;
                switch (enumerator.Current)
                {
                    case 0x1B:
                        hasNext = enumerator.MoveNext();
                        if (hasNext && enumerator.Current == 0x1B)
                        {
                            encodedMsg.Add(0x1B);
                            encodedMsg.Add(0x05);
                        }
                        else
                        {
                            encodedMsg.Add(0x1B);
                            encodedMsg.Add(0x04);
                            advance = !hasNext;
                        }
                        break;

                    case 0x2B:
                        hasNext = enumerator.MoveNext();
                        if (hasNext && enumerator.Current == 0x2B)
                        {
                            encodedMsg.Add(0x1B);
                            encodedMsg.Add(0x07);
                        }
                        else
                        {
                            encodedMsg.Add(0x1B);
                            encodedMsg.Add(0x06);
                            advance = !hasNext;
                        }
                        break;

                    default:
                        encodedMsg.Add(enumerator.Current);
                        break;
                } 
            } while (!advance || enumerator.MoveNext());

            encodedMsg.Add(0x1B);
            encodedMsg.Add(0x03);

            
            return encodedMsg;
        }

        /// <summary>
        /// Returns the reply whose first two bytes match the request's nonce and command, with the
        /// nonce removed.
        /// Returns null on timeout, cancel or socket error. Throws TimeoutException if the gateway
        /// is unknown or the connect or send fails.
        /// </summary>
        public override List<byte> SendMessage(string mac, List<byte> dataToSend)
        {
            // Cleared first so a cancel left over from an earlier call does not end this one.
            this.isCancelRequested = false;

            GatewayInfo gi = null;
            lock (gateways)
            {
                // Values may hold entries from both tables with the same MacAddress; the one with
                // the newest LastPing is used.
                foreach (KeyValuePair<string, GatewayInfo> kv in gateways.Values)
                {
                    if (kv.Value.MacAddress.Equals(mac))
                    {
                        if (gi == null)
                        {
                            gi = kv.Value;
                        }
                        else
                        {
                            if (kv.Value.LastPing > gi.LastPing)
                            {
                                gi = kv.Value;
                            }
                        }
                    }
                }
            }

            if (gi == null)
            {
                throw new TimeoutException("Static IP gateway not found.");
            }

            Socket sock = new Socket(gi.IPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // Read before encoding; dataToSend must hold at least two bytes, or the indexer throws
            // before any connection is made. The reply is matched against these two bytes.
            var nonce = dataToSend[0];
            var command = dataToSend[1];

            try
            {
                // Waits 4 seconds for the connect. A timeout and any exception from BeginConnect
                // end in the same TimeoutException, because the outer catch also catches the one
                // thrown inside.
                if (!sock.BeginConnect(gi.IPAddress, DataPort, null, null).AsyncWaitHandle.WaitOne(4000, true))
                {
                    try
                    {
                        sock.Close();
                    }
                    catch
                    {
                    }
                    throw new TimeoutException("Unable to contact the gateway. (TCP connection failed)");
                }
            }
            catch
            {
                throw new TimeoutException("Unable to contact the gateway. (TCP connection failed)");
            }

            try
            {
                // A Receive that blocks longer than 10 seconds throws, and the loop's catch turns
                // that into a null result.
                sock.ReceiveTimeout = 10000;
                sock.SendTimeout = 6000;
                dataToSend = EncodeMessage(dataToSend);
                sock.Send(dataToSend.ToArray());
            }
            catch (Exception)
            {
                try
                {
                    sock.Close();
                }
                catch
                {
                }

                throw new TimeoutException("Unable to send message to the gateway.");
            }

            byte[] recvBuffer = new byte[1024];
            List<byte> buffer = new List<byte>();
            // Holds the last two bytes received: each byte shifts it left by 8 and the mask keeps
            // 16 bits, so after 1B then 03 it equals 0x1B03.
            int transmissionIndentifier = 0;
            Stopwatch sw = new Stopwatch();
            sw.Start();

            do
            {
                try
                {
                    if (!sock.Connected)
                    {
                        continue;
                    }
                    int bytesRead = sock.Receive(recvBuffer);
                    // Any received data restarts the stopwatch, so the 10 second limit measures
                    // silence rather than total time.
                    if (bytesRead > 0)
                    {
                        sw.Reset();
                        sw.Start();
                    }
                    else
                    {
                        // Receive returns 0 once the peer has closed the connection; the stopwatch
                        // keeps running, so the loop gives up 10 seconds after the last data.
                        Thread.Sleep(100);
                    }
                    for (int i = 0; i < bytesRead; i++)
                    {
                        transmissionIndentifier <<= 8;
                        transmissionIndentifier |= recvBuffer[i];
                        transmissionIndentifier &= 0xFFFF;

                        buffer.Add(recvBuffer[i]);
                        
                        if (transmissionIndentifier == 0x1B03) //if the last 2 bytes received are ESC + ETX = endo of the transmission
                        {
                            // After an ESC 02 the buffer starts at that frame, so only the latest
                            // frame is decoded. Frames that fail to decode, hold fewer than two
                            // bytes or fail the CRC are dropped, and reading goes on with the next
                            // byte.
                            List<byte> data = DecodeMessage(buffer);
                            if (data == null)
                            {
                                buffer.Clear();
                                continue;
                            }
                            if (data.Count < 2)
                            {
                                buffer.Clear();
                                continue;
                            }
                            int dataLength = data.Count;
                            // Compared with the last two bytes read high byte first, the order in
                            // which EncodeMessage writes them.
                            ushort crcCalculated = Usb3GatewayFactory.CalculateCRC(data, dataLength - 2);

                            ushort crcContained = (ushort)((data[dataLength - 2] << 8) | data[dataLength - 1]);

                            if (crcContained != crcCalculated)
                            {
                                buffer.Clear();
                                continue;
                            }

                            data.RemoveAt(data.Count - 1);
                            data.RemoveAt(data.Count - 1); 

                            if (data[0] == nonce && data[1] == command)
                            {
                                try
                                {
                                    sock.Close();
                                }
                                catch
                                {
                                }

                                // Only the nonce is removed, so the result starts with the command
                                // byte: a frame 07 52 10 20 plus CRC returns 52 10 20.
                                data.RemoveAt(0);
                                return data;
                            }
                            else if (data[1] == 'K')
                            {
                                // Prompt frames are not the reply: the handler gets them without
                                // nonce and command, and the stopwatch restarts so a prompt
                                // extends the wait.
                                if (this.promtHandler != null)
                                {
                                    data.RemoveAt(0);
                                    data.RemoveAt(0);
                                    this.promtHandler(data);
                                }
                                sw.Reset();
                                sw.Start();
                            }
                        }
                        else if (transmissionIndentifier == 0x1B02) // if the last 2 bytes received are ESC + STX = new transmission
                        {
                            // Restarts the buffer at the new frame, discarding any partial frame
                            // before it.
                            buffer.Clear();
                            buffer.Add(0x1B);
                            buffer.Add(0x02);
                        }

                        // Bounds memory when no terminator arrives; the bytes of a frame in
                        // progress are lost.
                        if (buffer.Count > 2048) //when buffer size es excesive clear the buffer
                        {
                            buffer.Clear();
                        }
                    }

                   

                    // Timeout and cancel are checked only after a Receive returns and its bytes
                    // are processed, so a cancel can wait up to the 10 second receive timeout.
                    if (sw.ElapsedMilliseconds > 10000)
                    {
                        break;
                    }
                    if (isCancelRequested)
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }

            } while (true);
            
            try
            {
                sock.Close();
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Writes the first length bytes as uppercase hex pairs, for example 0A FF with length 2
        /// gives "0AFF"; length must not exceed the array's length.
        /// </summary>
        public static String ToHexString(byte[] array, int length)
        {
            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = 0; i < length; i++)
                hex.AppendFormat("{0:X2}", array[i]);
            return hex.ToString();
        }

        
    }
}
