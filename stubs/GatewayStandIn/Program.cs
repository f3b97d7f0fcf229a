// Stand-in for the gateway device (LAN box, static-IP box, cloud gateway or USB dongle), which is
// not rebuilt. It answers the library's framed requests from a plain-text input file and sends the
// prompts that its input gives; it computes nothing about nodes, and every answer is what the input
// says. Frames and CRC are the library's own (StaticIPGatewayFactory, Usb3GatewayFactory).
//
// Input file, one entry a line, '#' starts a comment:
//   mac 0A0B0C0D0E0F                the gateway's MAC
//   battery 05                      the battery byte of every answer header (00 when not given)
//   answer 52 00 : 01 07 04 E2 ...  for command byte 52: the status, then the payload; several lines
//                                   for one command are given in turn and the last one stays; a
//                                   command with no line gets status 00 and no payload
//   prompt 05 00 30 39 ...          a prompt, sent before the next answer
// Standard input takes prompt lines too, sent at once: LAN to UDP 127.0.0.1:17300, cloud on
// zenlavo_cloud/public/<MAC>, serial on the device, static IP before the next answer.
//
// Usage: mono GatewayStandIn.exe lan|static|cloud|serial INPUT [DEVICE for serial | BROKER for cloud]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TempReportCore;
using uPLibrary.Networking.M2Mqtt;
using USB3GatewayFactory;

static class Program
{
    const int PingPort = 16300, PromtPort = 17300, DataPort = 17301;

    static string mac = "000000000000";
    static byte battery;
    static readonly Dictionary<byte, List<byte[]>> answers = new Dictionary<byte, List<byte[]>>();
    static readonly Dictionary<byte, int> answered = new Dictionary<byte, int>();
    static readonly Queue<byte[]> prompts = new Queue<byte[]>();
    static readonly object locker = new object();

    static byte[] Hex(string text)
    {
        return text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
    }

    static void ReadInput(string path)
    {
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            string word = line.Split(' ')[0], rest = line.Substring(word.Length).Trim();
            if (word == "mac") mac = rest.ToUpperInvariant();
            else if (word == "battery") battery = Hex(rest)[0];
            else if (word == "prompt") prompts.Enqueue(Hex(rest));
            else if (word == "answer")
            {
                string[] parts = rest.Split(':');
                byte[] head = Hex(parts[0]);
                byte[] entry = new[] { head[1] }.Concat(parts.Length > 1 ? Hex(parts[1]) : new byte[0]).ToArray();
                if (!answers.ContainsKey(head[0])) answers[head[0]] = new List<byte[]>();
                answers[head[0]].Add(entry);
            }
            else throw new FormatException("Unknown input line: " + raw);
        }
    }

    /// <summary>
    /// The messages for one request: the waiting prompts ('K' second), then the answer: the nonce,
    /// the 15-byte header (command, status, battery at 10) and the payload.
    /// </summary>
    static List<List<byte>> Serve(List<byte> request)
    {
        var result = new List<List<byte>>();
        lock (locker)
        {
            while (prompts.Count > 0) result.Add(PromptMessage(prompts.Dequeue()));
            byte command = request[1];
            byte[] entry = new byte[] { 0x00 };
            List<byte[]> list;
            if (answers.TryGetValue(command, out list))
            {
                int index;
                answered.TryGetValue(command, out index);
                entry = list[Math.Min(index, list.Count - 1)];
                answered[command] = index + 1;
            }
            var header = new byte[15];
            header[0] = command;
            header[1] = entry[0];
            header[10] = battery;
            var answer = new List<byte>() { request[0] };
            answer.AddRange(header);
            answer.AddRange(entry.Skip(1));
            result.Add(answer);
            Console.WriteLine("request {0}: status {1:X2}, {2} payload bytes", BitConverter.ToString(request.ToArray()), entry[0], entry.Length - 1);
        }
        return result;
    }

    /// <summary>
    /// A prompt as the gateway frames it: a zero byte and 'K' before the prompt itself.
    /// </summary>
    static List<byte> PromptMessage(byte[] prompt)
    {
        return new List<byte>() { 0x00, (byte)'K' }.Concat(prompt).ToList();
    }

    static byte[] Frame(List<byte> message)
    {
        return StaticIPGatewayFactory.EncodeMessage(new List<byte>(message)).ToArray();
    }

    /// <summary>
    /// Reads ESC STX ... ESC ETX frames and hands on those whose CRC is right, without it.
    /// </summary>
    static void ReadFrames(Stream from, Action<List<byte>> onRequest)
    {
        var buffer = new byte[1024];
        var frame = new List<byte>();
        int tail = 0, count;
        while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                tail = ((tail << 8) | buffer[i]) & 0xFFFF;
                frame.Add(buffer[i]);
                if (tail != 0x1B03) continue;
                List<byte> decoded = StaticIPGatewayFactory.DecodeMessage(frame);
                frame.Clear();
                if (decoded == null || decoded.Count < 4 || !CrcIsRight(decoded))
                {
                    Console.WriteLine("bad frame ignored");
                    continue;
                }
                decoded.RemoveRange(decoded.Count - 2, 2);
                onRequest(decoded);
            }
        }
    }

    static bool CrcIsRight(IList<byte> data)
    {
        int n = data.Count;
        return Usb3GatewayFactory.CalculateCRC(data, n - 2) == (ushort)((data[n - 2] << 8) | data[n - 1]);
    }

    static void Write(Stream to, List<List<byte>> messages)
    {
        lock (to)
        {
            foreach (var message in messages)
            {
                byte[] frame = Frame(message);
                to.Write(frame, 0, frame.Length);
            }
            to.Flush();
        }
    }

    static void ServeTcp(TcpListener listener)
    {
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() =>
            {
                try
                {
                    using (client)
                    {
                        NetworkStream stream = client.GetStream();
                        ReadFrames(stream, request => Write(stream, Serve(request)));
                    }
                }
                catch (IOException) { }
            }) { IsBackground = true }.Start();
        }
    }

    static void Every(int milliseconds, Action action)
    {
        new Thread(() => { while (true) { action(); Thread.Sleep(milliseconds); } }) { IsBackground = true }.Start();
    }

    static void Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: GatewayStandIn.exe lan|static|cloud|serial INPUT [DEVICE|BROKER]");
            Environment.Exit(2);
        }
        string mode = args[0];
        ReadInput(args[1]);
        Action<byte[]> sendPrompt = prompt => { lock (locker) prompts.Enqueue(prompt); };
        byte[] macBytes = Enumerable.Range(0, 6).Select(i => Convert.ToByte(mac.Substring(i * 2, 2), 16)).ToArray();

        if (mode == "lan" || mode == "static")
        {
            var listener = new TcpListener(IPAddress.Loopback, DataPort);
            listener.Start();
            new Thread(() => ServeTcp(listener)) { IsBackground = true }.Start();
            if (mode == "lan")
            {
                var udp = new UdpClient();
                byte[] ping = new byte[] { 0x55, 0xC7, 0xB8, 0x23 }.Concat(macBytes).ToArray();
                Every(2000, () => udp.Send(ping, ping.Length, "127.0.0.1", PingPort));
                sendPrompt = prompt =>
                {
                    byte[] frame = Frame(PromptMessage(prompt));
                    udp.Send(frame, frame.Length, "127.0.0.1", PromtPort);
                };
            }
        }
        else if (mode == "cloud")
        {
            var client = new MqttClient(args.Length > 2 ? args[2] : "localhost");
            string requests = "zenlavo_cloud/private/" + mac + "/";
            client.MqttMsgPublishReceived += (sender, e) =>
            {
                if (!e.Topic.StartsWith(requests) || e.Message.Length < 4 || !CrcIsRight(e.Message)) return;
                var request = e.Message.Take(e.Message.Length - 2).ToList();
                string clientId = e.Topic.Substring(requests.Length);
                List<List<byte>> messages = Serve(request);
                foreach (var prompt in messages.Take(messages.Count - 1))
                    client.Publish("zenlavo_cloud/public/" + mac, prompt.Skip(2).ToArray(), 2, false);
                client.Publish("zenlavo_cloud/private/" + clientId + "/" + mac, messages.Last().ToArray(), 2, false);
            };
            client.Connect("standin-" + mac);
            client.Subscribe(new[] { requests + "+" }, new byte[] { 2 });
            Every(2000, () =>
            {
                long seconds = (long)(DateTime.UtcNow - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                client.Publish("zenlavo_cloud/ping/" + mac, BitConverter.GetBytes(seconds), 0, false);
            });
            sendPrompt = prompt => client.Publish("zenlavo_cloud/public/" + mac, prompt, 2, false);
        }
        else if (mode == "serial")
        {
            var input = new FileStream(args[2], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            var device = new FileStream(args[2], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(() => ReadFrames(input, request => Write(device, Serve(request)))) { IsBackground = true }.Start();
            sendPrompt = prompt => Write(device, new List<List<byte>>() { PromptMessage(prompt) });
        }
        else
        {
            Console.Error.WriteLine("unknown mode " + mode);
            Environment.Exit(2);
        }

        Console.WriteLine("gateway {0} ready ({1})", mac, mode);
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.StartsWith("prompt "))
            {
                sendPrompt(Hex(line.Substring(7)));
                Console.WriteLine("prompt sent");
            }
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
