/*
 * Finds serial devices under /dev by a file pattern, uses each device path as the gateway's MAC,
 * and exchanges framed messages with them. Open keeps one Device per path with separate read and
 * write streams and starts a Reader thread for it. The Reader splits the byte stream into ESC STX
 * … ESC ETX frames and checks each frame's CRC. It passes prompt frames to promtHandler and queues
 * all other frames in Answers. SendMessage writes an encoded request, then polls Answers for one
 * matching its first two bytes until a timeout or cancellation. Subclasses change only
 * DevicePattern and NamePrefix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TempReport.API;
using TempReportCore;

namespace USB3GatewayFactory
{
    /// <summary>
    /// USB3 gateways: serial devices /dev/ttyACM*, the device path standing as the MAC, spoken to
    /// with the LAN gateway's frames. Prompt frames ('K' second) go to the prompt handler as they
    /// come; the rest are answers.
    /// </summary>
    public class Usb3GatewayFactory : GatewayFactory
    {
        protected virtual string DevicePattern { get { return "ttyACM*"; } }

        protected virtual string NamePrefix { get { return "(USB3) "; } }

        class Device
        {
            public FileStream Input;
            public FileStream Output;
            /// <summary>
            /// Filled only by Reader and drained by SendMessage.
            /// </summary>
            public BlockingCollection<List<byte>> Answers = new BlockingCollection<List<byte>>();
        }

        /// <summary>
        /// Open devices by path, guarded by locking the dictionary itself; Reader removes its entry
        /// when the stream ends, so the next Open reopens the device.
        /// </summary>
        Dictionary<string, Device> devices = new Dictionary<string, Device>();

        /// <summary>
        /// One flag for all devices of this factory: set by UsedCanceledNotification, cleared at
        /// the start of each SendMessage.
        /// </summary>
        bool isCancelRequested;

        public Usb3GatewayFactory(OnPromtMessageEventHandler promtHandler)
            : base(promtHandler)
        {
        }

        public static ushort CalculateCRC(IList<byte> data, int length)
        {
            return InternetGatewayFactory.CalculateCRC(data, length);
        }

        public override IEnumerable<RegisteredGatewayInfo> GetInfo()
        {
            // For example, /dev/ttyACM0 is listed with that path as its Mac and the name "(USB3)
            // /dev/ttyACM0".
            foreach (string path in Directory.GetFiles("/dev", DevicePattern))
                yield return new RegisteredGatewayInfo() { Mac = path, Name = NamePrefix + path, Factory = this };
        }

        public override bool IsAvailable(string mac)
        {
            return File.Exists(mac);
        }

        public override Type GetCurrentGatewayClass(string mac)
        {
            return GetType();
        }

        public override void UsedCanceledNotification()
        {
            isCancelRequested = true;
        }

        Device Open(string mac)
        {
            lock (devices)
            {
                Device device;
                if (devices.TryGetValue(mac, out device)) return device;
                // A buffer size of 1 keeps FileStream from holding bytes back in either direction.
                device = new Device()
                {
                    Input = new FileStream(mac, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1),
                    Output = new FileStream(mac, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1)
                };
                devices[mac] = device;
                var reader = new Thread(() => Reader(mac, device));
                reader.IsBackground = true;
                reader.Start();
                return device;
            }
        }

        void Reader(string mac, Device device)
        {
            var buffer = new byte[1024];
            var frame = new List<byte>();
            int tail = 0;
            try
            {
                int count;
                while ((count = device.Input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // tail keeps the last two bytes read; 0x1B followed by 0x02 makes 0x1B02.
                        tail = ((tail << 8) | buffer[i]) & 0xFFFF;
                        frame.Add(buffer[i]);
                        // ESC STX restarts the frame, dropping whatever came before it.
                        if (tail == 0x1B02)
                        {
                            frame.Clear();
                            frame.Add(0x1B);
                            frame.Add(0x02);
                        }
                        else if (tail == 0x1B03)
                        {
                            List<byte> decoded = StaticIPGatewayFactory.DecodeMessage(frame);
                            frame.Clear();
                            // A frame too short for two header bytes plus a CRC is dropped
                            // silently.
                            if (decoded == null || decoded.Count < 4) continue;
                            // The last two bytes are a big-endian CRC over everything before them;
                            // a frame with a mismatched CRC is dropped.
                            if (CalculateCRC(decoded, decoded.Count - 2) != (ushort)((decoded[decoded.Count - 2] << 8) | decoded[decoded.Count - 1])) continue;
                            decoded.RemoveRange(decoded.Count - 2, 2);
                            if (decoded[1] == 'K')
                            {
                                // The handler gets the prompt without its first two bytes.
                                if (promtHandler != null) promtHandler(decoded.GetRange(2, decoded.Count - 2));
                            }
                            else
                                device.Answers.Add(decoded);
                        }
                        // Keeps memory bounded when no end marker arrives.
                        if (frame.Count > 2048) frame.Clear();
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached on end of stream or any read error; the next Open then reopens the device.
            lock (devices) devices.Remove(mac);
            device.Input.Dispose();
            device.Output.Dispose();
        }

        public override List<byte> SendMessage(string mac, List<byte> dataToSend)
        {
            isCancelRequested = false;
            Device device;
            try
            {
                device = Open(mac);
            }
            catch (Exception)
            {
                throw new TimeoutException("USB gateway " + mac + " cannot be opened.");
            }

            byte nonce = dataToSend[0];
            byte command = dataToSend[1];
            List<byte> stale;
            // Drains answers left over from earlier requests so that they cannot be taken for this
            // one.
            while (device.Answers.TryTake(out stale)) { }

            byte[] frame = StaticIPGatewayFactory.EncodeMessage(dataToSend).ToArray();
            lock (device.Output)
            {
                device.Output.Write(frame, 0, frame.Length);
                device.Output.Flush();
            }

            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 10000 && !isCancelRequested)
            {
                List<byte> answer;
                // Polls in 100 ms steps, so cancellation is noticed within about 100 ms; a taken
                // answer with another nonce or command is discarded.
                if (device.Answers.TryTake(out answer, 100) && answer[0] == nonce && answer[1] == command)
                {
                    // The nonce is stripped, so the caller's list starts with the command byte.
                    answer.RemoveAt(0);
                    return answer;
                }
            }
            // Null after 10 seconds or on cancellation.
            return null;
        }
    }
}
