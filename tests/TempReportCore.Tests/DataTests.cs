/*
 * Checks how raw log pages decode into per-sensor series, mission metadata, comments and
 * measurement counts, then how a decoded log is written out as a DTA text file. It also checks the
 * value converter, the serial-number and encryption helpers, and the in-house test engine. The
 * shared Log fixture is built with the Pages helpers and feeds several tests. The null entry
 * between its two pages is part of the input that getLog and GetAmountOfMeasurements must handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Classes;
using TempReportCore.UnitTests;
using Xunit;
using ZenlaVo.Lib;
using static TempReportCore.Tests.Pages;

namespace TempReportCore.Tests
{
    public class DataTests
    {
        static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static readonly DateTime T1 = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc);

        // Mission start: battery every hour (BAT_10mV), sensor 1 every minute (TEMP_M100_P309),
        // sensor 2 every 5 minutes (RHUM_0_100), sensor 3 not logged.
        static readonly List<byte[]> Log = new List<byte[]>()
        {
            Page(1,
                MissionStart(T0, 13, 6, 7, 1, 9, 2, 0, 0),
                Plain(Sensor.Sensor1, 1215),
                Run(Sensor.Sensor1, 1215, 3),
                Delta2(Sensor.Sensor1, 1215, 0xF9, 0xAA),
                LongRun(Sensor.Sensor2, 455, 300),
                Text(SpecialMessageType.Location, "Lab 7"),
                Text(SpecialMessageType.UserComment, "first line\nsecond")),
            null,
            Page(2,
                Plain(Sensor.Sensor2, 1),
                Plain(Sensor.Sensor2, 460),
                Special(SpecialMessageType.LastMeasurementDateTime, Seconds(T1).Concat(new byte[] { 0, 0, 0, 60, 0, 0, 0xFF, 0xFF }).ToArray()))
        };

        /// <summary>
        /// The expected Sensor1 series: one plain record, a run and a two-step delta record all
        /// expand into single readings, 13 in all.
        /// </summary>
        static readonly double[] Sensor1Values = { 1215, 1215, 1215, 1215, 1215, 1216, 1217, 1217, 1216, 1216, 1216, 1216, 1216 };

        [Fact]
        public void PagesDecodeIntoSeriesWithTheirMetadata()
        {
            int pages;
            // The node number 12345 given here shows up again as the "Node:" line when the log is
            // saved to DTA.
            var log = DataLog.getLog(Log, 12345, false, out pages);
            Assert.Equal(2, pages);
            Assert.Equal(Sensor1Values, log.values[(int)Sensor.Sensor1]);
            // Sensor2 gets 300 copies of 455 from the long run, then the two plain records from
            // page 2.
            Assert.Equal(Enumerable.Repeat(455.0, 300).Concat(new double[] { 1, 460 }), log.values[(int)Sensor.Sensor2]);
            Assert.Equal(new List<Sensor> { Sensor.BatterySensor, Sensor.Sensor1, Sensor.Sensor2 }, log.getSensors().OrderBy(s => s).ToList());
            Assert.Equal(T0, log.MissionStartDate);
            Assert.Equal(T0, log.getTimeStamp(Sensor.Sensor2));
            Assert.Equal(60, log.getInterval(Sensor.Sensor1));
            Assert.Equal(300, log.getInterval(Sensor.Sensor2));
            Assert.Equal(DataFormat.RHUM_0_100, log.getFormat(Sensor.Sensor2));
            Assert.Equal("Lab 7", log.Location);
            Assert.Equal("first line\nsecond", log.comments);
            // Sensor 1's last measurement is expected one 60-second interval before the log's own
            // last measurement date, T1.
            Assert.Equal(T1.AddSeconds(-60), log.Sensor1LastMeasurementDate);
            Assert.Equal(T1, log.LastMeasurementDate);
            // The count is the length of every series added up: 13 Sensor1 values plus 302 Sensor2
            // values gives 315.
            Assert.Equal(13 + 302, DataLog.GetAmountOfMeasurements(Log));
            // A special record with an empty body must not swallow the plain record that follows
            // it.
            var afterAnEmptySpecialMessage = new DataLog(new List<byte[]>() { Page(1, new byte[] { 0x1B, 0x01, 0x00 }, Plain(Sensor.Sensor1, 1215)) }, false, out pages);
            Assert.Equal(new double[] { 1215 }, afterAnEmptySpecialMessage.values[(int)Sensor.Sensor1]);

            // Passing true as the skip flag leaves MissionStartDate null and comments empty, but
            // the location is still read.
            var skipping = new DataLog(Log, true, out pages);
            Assert.Null(skipping.MissionStartDate);
            Assert.Equal("Lab 7", skipping.Location);
            Assert.Equal("", skipping.comments);
        }

        [Fact]
        public void ACorruptedRecordRejectsTheLog()
        {
            int pages;
            // Each of these records is expected to make decoding throw, while the same log still
            // counts as zero measurements.
            foreach (var record in new[] { new byte[] { 0x40, 0x40, 0x00 }, new byte[] { 0x4F, 0x41, 0x00 } })
            {
                var corrupted = new List<byte[]>() { Page(1, Plain(Sensor.Sensor1, 1215), record) };
                Assert.Throws<CorruptedLogException>(() => new DataLog(corrupted, false, out pages));
                Assert.Equal(0, DataLog.GetAmountOfMeasurements(corrupted));
            }
        }

        [Fact]
        public void AnUpdateMessageMovesTheSensorStartBackByItsValues()
        {
            var update = T0.AddHours(1);
            // The mission start uses the same sensor-1 format and interval bytes as in Log but
            // sets no other sensors.
            var records = new List<byte[]>() { MissionStart(T0, 0, 0, 7, 1, 0, 0, 0, 0) };
            records.AddRange(Enumerable.Repeat(Plain(Sensor.Sensor1, 1215), 10));
            records.Add(Special(SpecialMessageType.UpdateSensor1, Seconds(update).Concat(new byte[] { 9, 1 }).ToArray()));
            int pages;
            var log = new DataLog(new List<byte[]>() { Page(1, records.ToArray()) }, false, out pages);
            Assert.Equal(300, log.getInterval(Sensor.Sensor1));
            // The update message holds 9 values, so the start moves back 9 intervals of 300 s: T0
            // plus 3600 s minus 2700 s, which is T0 plus 900 s. Sensor2 keeps T0.
            Assert.Equal(update.AddSeconds(-300 * 9), log.getTimeStamp(Sensor.Sensor1));
            Assert.Equal(T0, log.getTimeStamp(Sensor.Sensor2));
        }

        static string[] SaveToDTA(DataLog log, Sensor sensor, string location)
        {
            // The temp file is deleted in finally, so it is removed even when saveToDTA throws.
            string file = Path.GetTempFileName();
            try
            {
                log.saveToDTA(file, 12345, sensor, location);
                return File.ReadAllLines(file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SaveToDTAWritesTheDecodedSeriesAndItsComments()
        {
            int pages;
            var log = DataLog.getLog(Log, 12345, false, out pages);
            string[] lines = SaveToDTA(log, Sensor.Sensor1, "Cold room");
            Assert.Equal(new[] { "Node: 12345", "Start: " + T0.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "Interval: 60", "Unit: ", "Comment1: first line", "Comment2: second", "Comment3: ", "Comment4: Cold room", "Values: 13" }, lines.Take(9));
            // After the header come the 13 values, decoded with the sensor's format. The first
            // one, raw 1215, is 21.5 °C.
            Assert.Equal(Sensor1Values.Select(v => Converter.DecodeValue(DataFormat.TEMP_M100_P309, (uint)v)), lines.Skip(9).Select(l => double.Parse(l, CultureInfo.InvariantCulture)));
            Assert.Equal(21.5, double.Parse(lines[9], CultureInfo.InvariantCulture));

            // With five comment lines, the fourth and the rest are joined with a space and cut to
            // 40 characters: "d " plus 38 x's. The blank location then leaves Comment4 to the
            // comments.
            log.comments = "a\r\nb\nc\nd\n" + new string('x', 50);
            lines = SaveToDTA(log, Sensor.Sensor2, " ");
            // Index 1, the Start line, is skipped. Sensor2's node name gets the suffix "_2" and
            // its unit is H.
            Assert.Equal(new[] { "Node: 12345_2", "Interval: 300", "Unit: H", "Comment1: a", "Comment2: b", "Comment3: c", "Comment4: d " + new string('x', 38) },
                lines.Where((l, i) => i != 1 && i < 8));
            // A humidity reading below 2 between two others is taken as the one before it.
            Assert.Equal(new[] { "45.5", "45.5", "46" }, lines.Skip(9 + 299));
        }

        [Fact]
        public void ConverterFollowsItsFormats()
        {
            // Encoding rounds to the format's step: 21.37 becomes 1213 in the same format where
            // 1250 decodes to 25.0.
            Assert.Equal(1213u, Converter.EncodeValue(DataFormat.TEMP_M100_P309, 21.37));
            Assert.Equal(22250u, Converter.EncodeValue(DataFormat.TEMP16_M202_P453, 20.5));
            Assert.Equal(11125u, Converter.EncodeValue(DataFormat.TEMP15_M202_P453, 20.5));
            Assert.Equal(25.0, Converter.DecodeValue(DataFormat.TEMP_M100_P309, 1250));
            // These raw values decode to -273.15f, so they are compared as float.
            Assert.Equal(-273.15f, Converter.DecodeValue(DataFormat.TEMP_M100_P309, 10));
            Assert.Equal(20.5, Converter.DecodeValue(DataFormat.TEMP15_M202_P453, 11125));
            Assert.Equal(-5.0, Converter.DecodeValue(DataFormat.TEMP16_M202_P453, 19700));
            Assert.Equal(-5.0, Converter.DecodeValue(DataFormat.TEMP15_M202_P453, 9850));
            Assert.Equal(-273.15f, Converter.DecodeValue(DataFormat.TEMP16_M202_P453, 0));
            Assert.Equal(25.0, Converter.DecodeValue(DataFormat.TEMP_M202_P207, 2270));
            Assert.Equal(-12.0, Converter.DecodeValue(DataFormat.TEMP_M202_P3050, 1900));
            Assert.Equal(-273.15f, Converter.DecodeValue(DataFormat.TEMP_M202_P207, 0x7FFE));
            Assert.Equal(-273.15f, Converter.DecodeValue(DataFormat.TEMP_M202_P207, 0x8001));
            Assert.Equal("T 25.0°C", Converter.FormatValueText(DataFormat.TEMP_M100_P309, 1250));
            Assert.Equal("T -5.00°C", Converter.FormatValueText(DataFormat.TEMP16_M202_P453, 19700));
            Assert.Equal("V 3.3V", Converter.FormatValueText(DataFormat.VOLT_10mV, 330));
        }

        public static IEnumerable<object[]> UtilitiesTests()
        {
            // Each public method of Utilities marked with TestAttribute becomes one theory case
            // named after that method.
            return typeof(Utilities).GetMethods().Where(m => m.GetCustomAttribute<TestAttribute>() != null).Select(m => new object[] { m.Name });
        }

        [Theory]
        [MemberData(nameof(UtilitiesTests))]
        public void UtilitiesOwnTestsPass(string method)
        {
            // The method is invoked with no target and no arguments, so it must be static and
            // parameterless. An exception it throws reaches xUnit wrapped in
            // TargetInvocationException.
            typeof(Utilities).GetMethod(method).Invoke(null, null);
        }

        [Fact]
        public void TheTestEngineComparesListsByElement()
        {
            UnitTestEngine.AssertEquals(new List<int> { 1, 2 }, new List<int> { 1, 2 });
            // The same elements in another order must fail, so lists are compared position by
            // position.
            Assert.ThrowsAny<Exception>(() => UnitTestEngine.AssertEquals(new List<int> { 1, 2 }, new List<int> { 2, 1 }));
            Assert.ThrowsAny<Exception>(() => UnitTestEngine.AssertEquals(1, 2));
        }

        [Fact]
        public void SerialNumbersGoToHumanFormAndBack()
        {
            uint serial;
            // From these eight ID bytes, the human form has two letters, four digits and two
            // letters.
            string human = Utilities.PICUDID2SerialNumber(new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 }, 2, 5, out serial);
            Assert.True(serial > 17000000);
            Assert.Matches(new Regex("^[A-Z]{2}-[0-9]{4}-[A-Z]{2}$"), human);
            Assert.Equal(human, Utilities.DecodeSerialToHuman(serial));
            Assert.Equal(serial, Utilities.DecodeSerialFromHuman(human));
            // Serial numbers that are not in the lettered form stay plain decimal in both
            // directions.
            Assert.Equal("12345", Utilities.DecodeSerialToHuman(12345));
            Assert.Equal(12345u, Utilities.DecodeSerialFromHuman("12345"));
        }

        [Fact]
        public void EncryptedTextDecryptsWithTheSameKeyOnly()
        {
            string encrypted = Utilities.Encrypt(Sandbox.HostKey, "L00012345 secret");
            Assert.NotEqual("L00012345 secret", encrypted);
            Assert.Equal("L00012345 secret", Utilities.Decrypt(Sandbox.HostKey, encrypted));
            // Bytes that did not come from Encrypt decrypt to null rather than throwing.
            Assert.Null(Utilities.Decrypt(Sandbox.HostKey, Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7 })));
        }
    }
}
