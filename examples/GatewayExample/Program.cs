// The host's part, and no more: set the access-control key, register the gateway and the node,
// connect, listen for prompts and read the node's status and revision.
//
// Usage: mono GatewayExample.exe MAC SERIAL lan|static|cloud|usb [ADDRESS]
//   MAC      the gateway's MAC (for usb: its device, such as /dev/ttyACM0)
//   SERIAL   the node's serial number
//   ADDRESS  static: the gateway's IP address; cloud: the MQTT broker (both default to this machine)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Classes;
using Newtonsoft.Json.Linq;
using TempReport.API;
using TempReport.API.PlugIns;
using TempReportCore;

static class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: GatewayExample.exe MAC SERIAL lan|static|cloud|usb [ADDRESS]");
            Environment.Exit(2);
        }
        string mac = args[0], mode = args[2];
        uint serial = uint.Parse(args[1]);
        string prefix = new Dictionary<string, string>() { { "lan", "(LAN) " }, { "static", "(Static IP) " }, { "cloud", "(Cloud) " }, { "usb", "(USB" } }[mode];

        // The host's own 8-byte key for the stored passwords; the library ships none.
        Const.AccesControlDesKey = new byte[] { 0x3A, 0x5C, 0x7E, 0x91, 0xB2, 0xD4, 0xE6, 0x08 };

        if (mode != "usb")
        {
            // Gateways are entries the user writes into the Database file.
            JObject database = File.Exists(Database.FilePath) ? JObject.Parse(File.ReadAllText(Database.FilePath)) : new JObject();
            database["Gateways"] = new JArray(new JObject(
                new JProperty("MAC", mac),
                new JProperty("Name", "Example"),
                new JProperty("IPAddress", mode == "static" ? (args.Length > 3 ? args[3] : "127.0.0.1") : "")));
            File.WriteAllText(Database.FilePath, database.ToString());
        }
        if (mode == "cloud") Settings.CloudUrl = args.Length > 3 ? args[3] : "localhost";
        TempReportCore.TempReportCore.AddNode(serial);
        Run(mac, serial, prefix);
    }

    // Kept apart from Main: the runtime may start Gateway's factories as soon as it compiles a
    // method that uses Gateway, and they must find the gateway already in the Database.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run(string mac, uint serial, string prefix)
    {

        Gateway.OnReport += report => Console.WriteLine("report from node {0}: {1} | {2} | {3}", report.NodeSerialID,
            Converter.FormatValueText(report.Sensor1Format, report.Sensor1Value),
            Converter.FormatValueText(report.Sensor2Format, report.Sensor2Value),
            Converter.FormatValueText(report.Sensor3Format, report.Sensor3Value));
        Gateway.OnAlarm += alarm => Console.WriteLine("alarm from node {0} at {1}, flags {2}", alarm.SerialNumber, alarm.AlarmTimeStamp, alarm.AlarmFlags);

        Console.WriteLine("waiting for gateway {0} ...", mac);
        for (int i = 0; i < 120 && !Gateway.IsConnected(); i++)
        {
            Gateway.factory = Gateway.GetAllGateways().FirstOrDefault(g => g.Mac == mac && g.Name.StartsWith(prefix) && g.Factory.IsAvailable(mac));
            if (!Gateway.IsConnected()) Thread.Sleep(500);
        }
        if (!Gateway.IsConnected())
        {
            Console.WriteLine("gateway not found");
            Environment.Exit(1);
        }
        Console.WriteLine("connected to {0}", Gateway.factory.Name);

        Range power = Range.Low;
        var status = Gateway.sendMessageToNode<GetNodeStatusAnswer>(AccessControl.GetDefaultAccess(serial), serial, ref power, new GetNodeStatusRequest() { NodeSerialID = serial });
        Console.WriteLine("node {0}: battery {1}, node time {2:yyyy-MM-dd HH:mm:ss}, {3} log pages", serial, status.Bvolt, status.NodeTime, status.Pages);
        foreach (var sensor in new[] { status.Sensor1, status.Sensor2, status.Sensor3 }.Where(s => s.isExist))
            Console.WriteLine("  {0}: {1}", sensor.iconTooltip, sensor.FormatedValue);

        var revision = GetNodeRevisionRequest.Send(AccessControl.GetDefaultAccess(serial), ref power, serial);
        Console.WriteLine("software {0}, hardware {1}, bootloader {2}", revision.SoftwareRevision, revision.HardwareRevision,
            revision.BootloaderRevision == null ? "none" : revision.BootloaderRevision.ToString());

        // Prompts the gateway sends meanwhile are printed by the handlers above.
        Thread.Sleep(5000);
        Environment.Exit(0);
    }
}
