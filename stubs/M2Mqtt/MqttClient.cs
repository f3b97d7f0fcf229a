// Stand-in: replaces the M2Mqtt package's MqttClient, which NuGet does not serve here. It speaks
// MQTT 3.1.1 over TCP to a real broker on port 1883: CONNECT, SUBSCRIBE, PUBLISH with QoS 0, 1 and 2
// both ways, and PINGREQ to keep the connection alive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Exceptions;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        const int BrokerPort = 1883;
        const ushort KeepAliveSeconds = 60;
        const int AnswerTimeout = 10000;

        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        /// <summary>
        /// Raised on the client's reader thread for every message the broker delivers.
        /// </summary>
        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        readonly string brokerHostName;
        TcpClient tcp;
        Stream stream;
        readonly object writeLocker = new object();
        int lastPacketId;
        readonly AutoResetEvent connAck = new AutoResetEvent(false);
        byte connAckCode;
        readonly Dictionary<ushort, ManualResetEvent> subAcks = new Dictionary<ushort, ManualResetEvent>();
        readonly Dictionary<ushort, MqttMsgPublishEventArgs> receivedQos2 = new Dictionary<ushort, MqttMsgPublishEventArgs>();

        public bool IsConnected { get; private set; }

        public MqttClient(string brokerHostName)
        {
            this.brokerHostName = brokerHostName;
        }

        /// <summary>
        /// Opens a clean session and returns the broker's CONNACK code, 0 when accepted.
        /// </summary>
        public byte Connect(string clientId)
        {
            Close();
            try
            {
                tcp = new TcpClient(brokerHostName, BrokerPort);
                stream = tcp.GetStream();
            }
            catch (Exception ex)
            {
                throw new MqttCommunicationException("Cannot reach the broker " + brokerHostName, ex);
            }
            var body = new List<byte>();
            AddString(body, "MQTT");
            body.Add(4);    // protocol level 3.1.1
            body.Add(0x02); // clean session
            body.Add(KeepAliveSeconds >> 8);
            body.Add(KeepAliveSeconds & 0xFF);
            AddString(body, clientId);
            var reader = new Thread(() => Reader(stream));
            reader.IsBackground = true;
            reader.Start();
            Send(0x10, body);
            if (!connAck.WaitOne(AnswerTimeout))
            {
                Close();
                throw new MqttCommunicationException("The broker did not answer CONNECT");
            }
            if (connAckCode != 0)
            {
                Close();
                return connAckCode;
            }
            IsConnected = true;
            var pinger = new Thread(() => Pinger(stream));
            pinger.IsBackground = true;
            pinger.Start();
            return 0;
        }

        /// <summary>
        /// Subscribes to the topics, each at its QoS, and waits for the broker's SUBACK.
        /// </summary>
        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            // This stub blocks up to AnswerTimeout for the SUBACK and throws when none comes,
            // whereas M2Mqtt queues the SUBSCRIBE, returns its id at once and reports the SUBACK
            // through an event.
            ushort id = NextPacketId();
            var body = new List<byte>() { (byte)(id >> 8), (byte)id };
            for (int i = 0; i < topics.Length; i++)
            {
                AddString(body, topics[i]);
                body.Add(qosLevels[i]);
            }
            var acked = new ManualResetEvent(false);
            lock (subAcks) subAcks[id] = acked;
            Send(0x82, body);
            bool done = acked.WaitOne(AnswerTimeout);
            lock (subAcks) subAcks.Remove(id);
            if (!done) throw new MqttCommunicationException("The broker did not answer SUBSCRIBE");
            return id;
        }

        /// <summary>
        /// Publishes a message; a QoS 1 or 2 message carries a packet id, which is returned.
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            ushort id = qosLevel > 0 ? NextPacketId() : (ushort)0;
            var body = new List<byte>();
            AddString(body, topic);
            if (qosLevel > 0)
            {
                body.Add((byte)(id >> 8));
                body.Add((byte)id);
            }
            body.AddRange(message);
            // A QoS 1 or 2 message is written once and never resent, and Handle has no case for
            // PUBACK or PUBCOMP, whereas M2Mqtt keeps such messages in flight and retries until
            // the broker acknowledges them.
            Send((byte)(0x30 | (qosLevel << 1) | (retain ? 1 : 0)), body);
            return id;
        }

        ushort NextPacketId()
        {
            int id = Interlocked.Increment(ref lastPacketId) & 0xFFFF;
            return (ushort)(id == 0 ? Interlocked.Increment(ref lastPacketId) & 0xFFFF : id);
        }

        static void AddString(List<byte> body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }

        void Send(byte header, List<byte> body)
        {
            var packet = new List<byte>() { header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.AddRange(body);
            try
            {
                lock (writeLocker)
                {
                    if (stream == null) throw new IOException("not connected");
                    stream.Write(packet.ToArray(), 0, packet.Count);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                IsConnected = false;
                throw new MqttCommunicationException("The connection to the broker is lost", ex);
            }
        }

        void SendId(byte header, ushort id)
        {
            Send(header, new List<byte>() { (byte)(id >> 8), (byte)id });
        }

        static byte[] ReadExactly(Stream from, int count)
        {
            var data = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = from.Read(data, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return data;
        }

        void Reader(Stream from)
        {
            try
            {
                while (true)
                {
                    byte header = ReadExactly(from, 1)[0];
                    int length = 0, shift = 0;
                    byte digit;
                    do
                    {
                        digit = ReadExactly(from, 1)[0];
                        length |= (digit & 0x7F) << shift;
                        shift += 7;
                    } while ((digit & 0x80) != 0);
                    Handle(header, ReadExactly(from, length));
                }
            }
            catch (Exception)
            {
            }
            if (from == stream) IsConnected = false;
        }

        void Handle(byte header, byte[] body)
        {
            switch (header >> 4)
            {
                case 2: // CONNACK
                    connAckCode = body[1];
                    connAck.Set();
                    break;
                case 3: // PUBLISH
                    int topicLength = (body[0] << 8) | body[1];
                    string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                    byte qos = (byte)((header >> 1) & 0x03);
                    int pos = 2 + topicLength;
                    ushort id = 0;
                    if (qos > 0)
                    {
                        id = (ushort)((body[pos] << 8) | body[pos + 1]);
                        pos += 2;
                    }
                    var payload = new byte[body.Length - pos];
                    Array.Copy(body, pos, payload, 0, payload.Length);
                    var message = new MqttMsgPublishEventArgs(topic, payload, (header & 0x01) != 0);
                    if (qos == 2)
                    {
                        // Delivered once, when the broker releases it.
                        lock (receivedQos2) receivedQos2[id] = message;
                        SendId(0x50, id);
                        break;
                    }
                    if (qos == 1) SendId(0x40, id);
                    Deliver(message);
                    break;
                case 5: // PUBREC for a QoS 2 message sent
                    SendId(0x62, (ushort)((body[0] << 8) | body[1]));
                    break;
                case 6: // PUBREL for a QoS 2 message received
                    ushort released = (ushort)((body[0] << 8) | body[1]);
                    MqttMsgPublishEventArgs held;
                    lock (receivedQos2)
                    {
                        if (receivedQos2.TryGetValue(released, out held)) receivedQos2.Remove(released);
                    }
                    SendId(0x70, released);
                    if (held != null) Deliver(held);
                    break;
                case 9: // SUBACK
                    ushort subscribed = (ushort)((body[0] << 8) | body[1]);
                    lock (subAcks)
                    {
                        ManualResetEvent acked;
                        if (subAcks.TryGetValue(subscribed, out acked)) acked.Set();
                    }
                    break;
            }
        }

        void Deliver(MqttMsgPublishEventArgs message)
        {
            var handler = MqttMsgPublishReceived;
            if (handler != null) handler(this, message);
        }

        void Pinger(Stream of)
        {
            try
            {
                while (of == stream && IsConnected)
                {
                    Thread.Sleep(KeepAliveSeconds * 500);
                    if (of == stream && IsConnected) Send(0xC0, new List<byte>());
                }
            }
            catch (Exception)
            {
            }
        }

        void Close()
        {
            IsConnected = false;
            lock (writeLocker)
            {
                if (tcp != null) tcp.Close();
                tcp = null;
                stream = null;
            }
        }
    }
}
