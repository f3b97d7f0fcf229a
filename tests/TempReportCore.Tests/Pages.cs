using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Classes;

namespace TempReportCore.Tests
{
    /// <summary>
    /// Builds log pages as a node writes them: a 4-byte header (flags, 3-byte page number), then
    /// records; a record's first byte holds the sensor in its high nibble and the layout (DLEN) in
    /// its low one, its second byte the value's high bits and the encoding (DENC 1 here).
    /// </summary>
    static class Pages
    {
        public static byte[] Page(uint number, params byte[][] records)
        {
            var page = new List<byte>() { 0, (byte)(number >> 16), (byte)(number >> 8), (byte)number };
            foreach (var record in records) page.AddRange(record);
            while (page.Count < 256) page.Add(0);
            return page.ToArray();
        }

        /// <summary>0x1B 0x01, the type and the payload, a zero byte as 1B 02 and 0x1B as 1B 04, then 00.</summary>
        public static byte[] Special(SpecialMessageType type, params byte[] payload)
        {
            var message = new List<byte>() { 0x1B, 0x01, (byte)type };
            foreach (byte b in payload)
            {
                if (b == 0x00) message.AddRange(new byte[] { 0x1B, 0x02 });
                else if (b == 0x1B) message.AddRange(new byte[] { 0x1B, 0x04 });
                else message.Add(b);
            }
            message.Add(0);
            return message.ToArray();
        }

        public static byte[] Text(SpecialMessageType type, string text)
        {
            return Special(type, Encoding.UTF8.GetBytes(text));
        }

        public static byte[] Seconds(DateTime utc)
        {
            uint s = (uint)(utc - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return new[] { (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s };
        }

        public static byte[] MissionStart(DateTime utc, params byte[] periodsAndFormats)
        {
            return Special(SpecialMessageType.NewMissionStart, Seconds(utc).Concat(periodsAndFormats).ToArray());
        }

        static byte[] Record(Sensor sensor, int dlen, int value, params byte[] rest)
        {
            return new[] { (byte)(((int)sensor << 4) | dlen), (byte)(((value >> 8) << 4) | 0x01), (byte)value }.Concat(rest).ToArray();
        }

        public static byte[] Plain(Sensor sensor, int value) { return Record(sensor, 0, value); }

        public static byte[] Run(Sensor sensor, int value, byte count) { return Record(sensor, 1, value, count); }

        /// <summary>Eight 2-bit deltas: 3 is +1, 2 is 0, 1 is -1.</summary>
        public static byte[] Delta2(Sensor sensor, int value, byte deltas1, byte deltas2) { return Record(sensor, 2, value, deltas1, deltas2); }

        public static byte[] LongRun(Sensor sensor, int value, int count) { return Record(sensor, 9, value, (byte)(count >> 8), (byte)count); }

        /// <summary>A page whose last measurement is at the given time (sensor 1; sensors 2 and 3 never).</summary>
        public static byte[] LastMeasurementPage(DateTime utc)
        {
            return Page(1, Special(SpecialMessageType.LastMeasurementDateTime, Seconds(utc).Concat(new byte[] { 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF }).ToArray()));
        }
    }
}
