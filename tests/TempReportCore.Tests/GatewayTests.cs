using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Classes;
using Newtonsoft.Json.Linq;
using TempReport.API;
using TempReport.API.PlugIns;
using USB3GatewayFactory;
using Xunit;

namespace TempReportCore.Tests
{
    /// <summary>
    /// Writes the test gateways and node into the Database before anything starts Gateway: its
    /// factories read the gateway list when they start.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        public const string LanMac = "0A0000000001", StaticMac = "0A0000000002", CloudMac = "0A0000000003";
        public const uint Node = 12345, OtherNode = 54321;

        readonly Sandbox sandbox = new Sandbox(StoreTests.SettingsKey);
        readonly string cloudUrl = Settings.CloudUrl;

        public GatewayFixture()
        {
            // An existing Database file is kept and only its Gateways entry is replaced.
            var database = File.Exists(Database.FilePath) ? JObject.Parse(File.ReadAllText(Database.FilePath)) : new JObject();
            database["Gateways"] = JArray.FromObject(new[]
            {
                new GatewayInfo() { MAC = LanMac, Name = "lan", IPAddress = "" },
                new GatewayInfo() { MAC = StaticMac, Name = "static", IPAddress = "127.0.0.1" },
                new GatewayInfo() { MAC = CloudMac, Name = "cloud", IPAddress = "" }
            });
            File.WriteAllText(Database.FilePath, database.ToString());
            // Only Node is registered, so prompts for OtherNode have no node to update.
            Database.addNode(Node);
            Settings.CloudUrl = "localhost";
        }

        public void Dispose()
        {
            // CloudUrl is restored before the sandbox is disposed, the reverse of the order in
            // which they were set up.
            Settings.CloudUrl = cloudUrl;
            sandbox.Dispose();
        }
    }

    /// <summary>
    /// Every test class in the "gateways" collection shares the single GatewayFixture instance.
    /// </summary>
    [CollectionDefinition("gateways")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }

    [Collection("gateways")]
    public class GatewayTests
    {
        const uint Node = GatewayFixture.Node;

        // 'R' answer: RSSI, log state, battery, then 21.50 °C, 45.5 % and no third sensor.
        const string Status = "answer 52 00 : 40 01 0C 1C  01 07 57 4E 07  02 02 01 C7 07  00 00 00 00 00  00 0C 91 2F 05 F0 80  00 00 00 00 00\n";

        static RegisteredGatewayInfo Connect(string mac, string prefix)
        {
            RegisteredGatewayInfo found = null;
            // The predicate assigns found as it searches, so the gateway that ends the wait is the
            // one returned. The search gives up after 40 s.
            Assert.True(Started.Until(() => (found = Gateway.GetAllGateways().FirstOrDefault(g => g.Mac == mac && g.Name.StartsWith(prefix) && g.Factory.IsAvailable(mac))) != null, 40000),
                "gateway " + mac + " not found");
            Gateway.factory = found;
            Assert.True(Gateway.IsConnected());
            return found;
        }

        static GetNodeStatusAnswer ReadStatus()
        {
            Range power = Range.Low;
            // power is passed by ref, so sendMessageToNode may change it. Its value after the call
            // is not used.
            return Gateway.sendMessageToNode<GetNodeStatusAnswer>(AccessControl.GetDefaultAccess(Node), Node, ref power, new GetNodeStatusRequest() { NodeSerialID = Node });
        }

        static void AssertStatus(GetNodeStatusAnswer status)
        {
            Assert.Equal("T 21.50°C", status.Sensor1.FormatedValue);
            Assert.Equal("H 45.5%", status.Sensor2.FormatedValue);
            Assert.False(status.Sensor3.isExist);
            Assert.Equal((BatteryImpedance)3, status.BatteryImpedance);
        }

        /// <summary>A prompt as the gateway sends it: code, node, then fields from byte 4 and from byte 26.</summary>
        static List<byte> Prompt(byte code, uint node, byte[] at4, params byte[] from26)
        {
            // The node takes its low 24 bits, high byte first: 12345 (0x003039) gives 00 30 39.
            var prompt = new List<byte>() { code, (byte)(node >> 16), (byte)(node >> 8), (byte)node };
            prompt.AddRange(at4);
            while (prompt.Count < 26) prompt.Add(0);
            // If at4 is longer than 22 bytes, no padding is added and from26 starts later than
            // byte 26.
            prompt.AddRange(from26);
            return prompt;
        }

        static List<byte> Sized(byte code, uint node, byte[] at4, byte[] payload)
        {
            // The payload follows a zero byte and a big-endian 16-bit length, so "Lab 2\0" (6
            // bytes) is preceded by 00 00 06.
            return Prompt(code, node, at4, new byte[] { 0, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray());
        }

        // A report: 22.00 °C and 50.0 % (sensors 1 and 2 present).
        static readonly List<byte> Report = Prompt(5, Node, new byte[0], 0, 0, 0x60, 1, 7, 0x57, 0x80, 2, 2, 0x01, 0xF4);

        static ReadRFReportAnswer AwaitReport(Action trigger)
        {
            ReadRFReportAnswer received = null;
            Gateway.OnReportEventHandler handler = r => received = r;
            // The handler is attached before trigger runs so that a report raised during the
            // trigger is not missed. It is removed in finally, so later tests do not see it.
            Gateway.OnReport += handler;
            try
            {
                trigger();
                Assert.True(Started.Until(() => received != null, 20000), "no report");
                return received;
            }
            finally
            {
                Gateway.OnReport -= handler;
            }
        }

        static void AssertReport(ReadRFReportAnswer report)
        {
            Assert.Equal(Node, report.NodeSerialID);
            Assert.Equal("T 22.00°C", Converter.FormatValueText(report.Sensor1Format, report.Sensor1Value));
            Assert.Equal("H 50.0%", Converter.FormatValueText(report.Sensor2Format, report.Sensor2Value));
            Assert.Equal(SensorType.Disabled, report.Sensor3Type);
        }

        [Fact]
        public void LanGatewayIsDiscoveredAndReadsANodesStatus()
        {
            using (Started.StandIn("lan", "mac " + GatewayFixture.LanMac + "\nbattery 13\n" + Status))
            {
                Connect(GatewayFixture.LanMac, "(LAN) ");
                AssertStatus(ReadStatus());
            }
        }

        [Fact]
        public void StaticIpGatewayReadsANodesStatus()
        {
            using (Started.StandIn("static", "battery 03\n" + Status))
            {
                Connect(GatewayFixture.StaticMac, "(Static IP) ");
                AssertStatus(ReadStatus());
            }
        }

        /// <summary>A listener on the gateway port whose backlog is full, so a connect gets no answer.</summary>
        static Socket[] DoesNotAnswer(string address)
        {
            // With a backlog of 0, the two filler connects take up the queue, so a later connect
            // is left waiting.
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Parse(address), StaticIPGatewayFactory.DataPort));
            listener.Listen(0);
            var fillers = Enumerable.Range(0, 2).Select(i => new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false }).ToArray();
            foreach (var filler in fillers)
                try { filler.Connect(listener.LocalEndPoint); } catch (SocketException) { }
            // The listener and fillers are returned together so the caller can close all of them.
            return fillers.Concat(new[] { listener }).ToArray();
        }

        [Fact]
        public void AStaticIpGatewayStaysAvailableWhileOthersInTheListDoNotAnswer()
        {
            string[] silent = { "127.0.0.2", "127.0.0.3", "127.0.0.4", "127.0.0.5" };
            var sockets = silent.SelectMany(DoesNotAnswer).ToList();
            var answering = new TcpListener(IPAddress.Loopback, StaticIPGatewayFactory.DataPort);
            answering.Start();
            try
            {
                using (new Sandbox())
                {
                    var watch = Stopwatch.StartNew();
                    // A probe of a silent address must return false well within 5 s when it is
                    // given a 500 ms timeout.
                    Assert.False(StaticIPGatewayFactory.IsServerUp(silent[0], StaticIPGatewayFactory.DataPort, 500));
                    Assert.True(watch.ElapsedMilliseconds < 5000, "the probe outlasts its timeout");

                    var database = JObject.Parse(File.ReadAllText(Database.FilePath));
                    database["Gateways"] = JArray.FromObject(new[] { "127.0.0.1" }.Concat(silent).Select((address, i) => new GatewayInfo() { MAC = "0B000000000" + i, Name = "static", IPAddress = address }));
                    File.WriteAllText(Database.FilePath, database.ToString());
                    var factory = new StaticIPGatewayFactory(message => { });
                    Assert.True(Started.Until(() => factory.IsAvailable("0B0000000000"), 10000));
                    // A pass waits 5 s for each silent gateway, then pauses 10 s: 30 s in all.
                    watch.Restart();
                    // 35 s is longer than one 30 s pass, so availability is checked across at
                    // least one full pass over the silent gateways.
                    while (watch.ElapsedMilliseconds < 35000)
                    {
                        Assert.True(factory.IsAvailable("0B0000000000"), "gone after " + watch.ElapsedMilliseconds + " ms");
                        Thread.Sleep(250);
                    }
                }
            }
            finally
            {
                answering.Stop();
                foreach (var socket in sockets) socket.Close();
            }
        }

        [Fact]
        public void PromptsReachTheirNodesAndTheDatabase()
        {
            using (var standIn = Started.StandIn("lan", "mac " + GatewayFixture.LanMac + "\n"))
            {
                Connect(GatewayFixture.LanMac, "(LAN) ");
                // A location prompt for the unregistered node comes first, and the report that
                // follows must still be raised.
                standIn.Prompt(Sized(1, GatewayFixture.OtherNode, new byte[0], Encoding.UTF8.GetBytes("Nowhere\0")));
                AssertReport(AwaitReport(() => standIn.Prompt(Report)));

                standIn.Prompt(Sized(1, Node, new byte[0], Encoding.UTF8.GetBytes("Lab 2\0")));
                Assert.True(Started.Until(() => new RFNode(Node).Location == "Lab 2", 10000));
                Assert.Null(new RFNode(GatewayFixture.OtherNode).Location);

                var missionStart = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var lastMeasurement = new DateTime(2026, 1, 1, 6, 0, 0, DateTimeKind.Utc);
                // Prompt code 4 carries the mission start seconds from byte 4 and a
                // last-measurement page as its payload.
                standIn.Prompt(Sized(4, Node, Pages.Seconds(missionStart), Pages.LastMeasurementPage(lastMeasurement)));
                // The log is looked up by its mission start in local time, formatted as
                // ddMMyyyyHHmmss.
                string logId = missionStart.ToLocalTime().ToString("ddMMyyyyHHmmss");
                Assert.True(Started.Until(() => Database.getLogsParameter(Node, logId, "LastMeasurement") != null, 10000));
                Assert.Equal(lastMeasurement.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    Database.getLogsParameter(Node, logId, "LastMeasurement"));
            }
        }

        [Fact]
        public void SendMessageToNodeRetriesAfterABusyAnswer()
        {
            using (var standIn = Started.StandIn("lan", "mac " + GatewayFixture.LanMac + "\nbattery 03\nanswer 52 E2\n" + Status))
            {
                Connect(GatewayFixture.LanMac, "(LAN) ");
                AssertStatus(ReadStatus());
                // In each request line, characters 11–12 are the second request byte: "request "
                // is 8 characters, then the first byte and a dash. Two 52 requests mean one retry
                // after the E2 answer.
                Assert.Equal(2, standIn.Lines.Count(l => l.StartsWith("request") && l.Substring(11, 2) == "52"));
                Assert.Contains(standIn.Lines, l => l.StartsWith("request") && l.Substring(11, 2) == "57");
            }
        }

        [Fact]
        public void SendMessageToNodeGivesUpWhenEveryAnswerTimesOut()
        {
            using (Started.StandIn("lan", "mac " + GatewayFixture.LanMac + "\nanswer 52 F1\n"))
            {
                Connect(GatewayFixture.LanMac, "(LAN) ");
                // When every 52 request gets an F1 answer, the read ends in TimeoutException.
                Assert.Throws<TimeoutException>(() => ReadStatus());
            }
        }

        [Fact]
        public void RequestsWhoseCrcEndsInAnEscapedByteReachTheGatewayWhole()
        {
            using (var standIn = Started.StandIn("lan", "mac " + GatewayFixture.LanMac + "\n" + Status))
            {
                GatewayFactory lan = Connect(GatewayFixture.LanMac, "(LAN) ").Factory;
                foreach (byte last in new byte[] { 0x1B, 0x2B })
                {
                    var request = new List<byte>() { 0x01, 0x52, 0x00, 0x00, 0x30, 0x39, 0 };
                    while (request.Count < 16) request.Add(0);
                    while ((Usb3GatewayFactory.CalculateCRC(request, request.Count) & 0xFF) != last) request[6]++;
                    string sent = "request " + BitConverter.ToString(request.ToArray()) + ":";
                    // The static-IP encoder and the Ethernet encoder must produce identical bytes.
                    Assert.Equal(StaticIPGatewayFactory.EncodeMessage(request.ToList()), EthernetGatewayFactory.EncodeMessage(request.ToList()));
                    List<byte> answer = lan.SendMessage(GatewayFixture.LanMac, request);
                    Assert.NotNull(answer);
                    Assert.Equal(new byte[] { 0x52, 0x00 }, answer.Take(2));
                    Assert.Contains(standIn.Lines, l => l.StartsWith(sent));
                }
            }
        }

        [Fact]
        public void CloudGatewayReadsStatusAndRaisesReports()
        {
            using (Started.Broker())
            using (var standIn = Started.StandIn("cloud", "mac " + GatewayFixture.CloudMac + "\nbattery 03\n" + Status))
            {
                Connect(GatewayFixture.CloudMac, "(Cloud) ");
                AssertStatus(ReadStatus());
                AssertReport(AwaitReport(() => standIn.Prompt(Report)));
            }
        }

        static string Link(string name)
        {
            // A GUID in the name keeps each test's terminal link path unique.
            return Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void Usb3GatewayOnAPseudoTerminalReadsStatusAndPrompts()
        {
            string device = "/dev/ttyACM97", end = Link("acm");
            using (Started.PseudoTerminal(device, end))
            using (var standIn = Started.StandIn("serial", "battery 03\n" + Status + "prompt " + BitConverter.ToString(Report.ToArray()).Replace('-', ' ') + "\n", end))
            {
                Connect(device, "(USB3) ");
                GetNodeStatusAnswer status = null;
                // The scripted prompt arrives while the status read is in progress, so the report
                // is awaited around ReadStatus itself.
                AssertReport(AwaitReport(() => status = ReadStatus()));
                AssertStatus(status);
                Assert.Equal(0u, Gateway.readGatewayOwner());
                // The owner reads as 0 here without any 0A request being sent.
                Assert.DoesNotContain(standIn.Lines, l => l.StartsWith("request") && l.Substring(11, 2) == "0A");
            }
        }

        [Fact]
        public void OldUsbGatewayKeepsItsOwner()
        {
            string device = "/dev/ttyUSB97", end = Link("usb");
            using (Started.PseudoTerminal(device, end))
            using (var standIn = Started.StandIn("serial", "answer 0A 00 : 00 00 04 D2\n", end))
            {
                Connect(device, "(USB) ");
                Gateway.setGatewayOwner(1234);
                Assert.Contains(standIn.Lines, l => l.StartsWith("request") && l.Substring(11, 14) == "0B-00-00-04-D2");
                Assert.Equal(1234u, Gateway.readGatewayOwner());
            }
        }
    }
}
