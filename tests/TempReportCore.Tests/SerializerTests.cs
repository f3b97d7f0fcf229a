/*
 * Checks the batch serializer both ways. Requests are filled through reflection and compared byte
 * for byte with hand-built layouts, and node answers are read from byte arrays at a given offset.
 * The Bytes helper flattens mixed parts into one array, so each expected layout reads as a list of
 * fields.
 */
using System;
using System.Linq;
using Classes;
using TempReport.API;
using Xunit;

namespace TempReportCore.Tests
{
    public class SerializerTests
    {
        static readonly DateTime Jan2026 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static readonly byte[] Jan2026Bytes = { 0x2F, 0x05, 0xF0, 0x80 }; // 788918400 s after 1 Jan 2001

        /// <summary>
        /// Byte arrays are copied in whole, and any other part goes through Convert.ToByte, so a
        /// char like 'E' becomes its code. An int above 255 throws instead of being cut down.
        /// </summary>
        static byte[] Bytes(params object[] parts)
        {
            return parts.SelectMany(p => p is byte[] ? (byte[])p : new[] { Convert.ToByte(p) }).ToArray();
        }

        /// <summary>The 19 common fields with the values CommonFields sets.</summary>
        static byte[] CommonBytes = Bytes((byte)'E', 2, new byte[] { 0x01, 0x02, 0x03 }, 3, 4, 1, new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, 5, 6, 7,
            Jan2026Bytes, new byte[4], new byte[] { 0, 0, 0, 9 }, new byte[16], Jan2026Bytes, 2, 0x11, 0x22);

        /// <summary>The batch requests share the common fields by name, not by a type.</summary>
        static void CommonFields(SerializedStuct request)
        {
            // Names and values alternate in pairs. Each value carries the exact property type
            // (byte, uint, enum), because SetValue throws on a boxed int where a byte is wanted. A
            // misspelt name makes GetProperty return null and the loop fail.
            var values = new object[] { "Group", (byte)2, "NodeSerialID", 0x010203u, "RFPower", Range.VeryHigh, "WakeupDiration", (byte)4,
                "DomPass", DomPass.Password, "DomainOrPassword", 0xDEADBEEF, "BatchNumber", (byte)5, "WkpRtrLim", (byte)6, "NumberOfRetries", (byte)7,
                "InfoTimeStamp", Jan2026, "SecurityTimeStamp", new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc), "SecurityCheckDomain", 9u,
                "NewDateTime", Jan2026, "ReplyDescriptors", new[] { (BatchFields)0x11, (BatchFields)0x22 } };
            for (int i = 0; i < values.Length; i += 2)
                request.GetType().GetProperty((string)values[i]).SetValue(request, values[i + 1]);
        }

        [Fact]
        public void BatchRequestsGoOutInTheLayoutBatchDocuments()
        {
            var report = new SetReportBatchRequest() { ReportTask = MeasurementPeriod._10_Min, DatalogTask = 1 };
            CommonFields(report);
            // The report tail is the type byte 0x04, then 10 for _10_Min and the DatalogTask 1.
            Assert.Equal(Bytes(CommonBytes, 0x04, 10, 1), report.ToBytes());

            var start = new StartLoggerBatchRequest() { Sensor1Interval = MeasurementPeriod._1_Min, Sensor2Interval = MeasurementPeriod._5_Min, Location = new byte[] { (byte)'L', (byte)'7' } };
            CommonFields(start);
            // With no MissionTimeStamp, the test expects a 0 flag followed by four zero bytes.
            // Setting it flips the flag to 1, and the time is written with the same epoch as
            // Jan2026Bytes.
            Assert.Equal(Bytes(CommonBytes, 0x02, 0, new byte[4], 7, 9, 0, 2, (byte)'L', (byte)'7', 0), start.ToBytes());
            start.MissionTimeStamp = Jan2026;
            Assert.Equal(Bytes(CommonBytes, 0x02, 1, Jan2026Bytes, 7, 9, 0, 2, (byte)'L', (byte)'7', 0), start.ToBytes());
        }

        [Fact]
        public void WriteSecuritySendsTheLow16BitsOfEachPermission()
        {
            var request = new WriteSecurityBatchRequest()
            {
                Mask = 0x0F, Domain = 0x01020304, DomainAccessRights = Permissions.All, AlienDomainAccessRights = Permissions.None,
                Password0 = 1, Password0AccessRights = (Permissions)0x12345, Password1AccessRights = Permissions.ChangeAlarmSettings
            };
            // The first 48 bytes are skipped, so only the fields specific to this request are
            // compared.
            byte[] tail = request.ToBytes().Skip(48).ToArray();
            // Each permission keeps only its low 16 bits, high byte first. For example, 0x12345
            // becomes 0x2345 and is written as 23 45, while All becomes FF FF.
            Assert.Equal(Bytes(0x06, 0x0F, new byte[] { 1, 2, 3, 4 }, 0xFF, 0xFF, 0, 0, new byte[] { 0, 0, 0, 1 }, 0x23, 0x45,
                new byte[4], 0, 1, new byte[4], 0, 0, new byte[4], 0, 0, 0, 0, 0, 0), tail);
        }

        static readonly byte[] StatusPayload =
        {
            0x40, 0x01, 0x0C, 0x1C, 0x01, 0x07, 0x57, 0x4E, 0x07, 0x02, 0x02, 0x01, 0xC7, 0x07, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x0C, 0x91, 0x2F, 0x05, 0xF0, 0x80
        };

        [Fact]
        public void NodeStatusAnswerIsReadFromBytes()
        {
            // A trailing 0 flag means no InfoTimeStamp, so InfoTimeStamp stays null even though
            // four bytes follow.
            var answer = SerializedStuct.fromBytes<GetNodeStatusAnswer>(Bytes(StatusPayload, 0, new byte[4]), 0);
            Assert.Equal(0x0C1Cu, answer.Bvolt);
            Assert.Equal(DataFormat.TEMP16_M202_P453, answer.Sensor1.Format);
            Assert.Equal("T 21.50°C", answer.Sensor1.FormatedValue);
            Assert.Equal(MeasurementPeriod._1_Min, answer.Sensor1.Period);
            Assert.Equal(455u, answer.Sensor2.Value);
            Assert.False(answer.Sensor3.isExist);
            Assert.Equal(12u, answer.Pages);
            Assert.Equal(MeasurementPeriod._5_Min, answer.ReportDescription.ReportPeriod);
            Assert.Equal(0, answer.ReportDescription.Reserved);
            Assert.True(answer.ReportDescription.IsDatalogReportEnabled);
            // The node time is converted to UTC before it is compared with the UTC constant.
            Assert.Equal(Jan2026, answer.NodeTime.ToUniversalTime());
            Assert.Null(answer.InfoTimeStamp);

            // The offset 1 skips the leading 0xEE. The 1 flag makes the next four bytes be read as
            // InfoTimeStamp.
            answer = SerializedStuct.fromBytes<GetNodeStatusAnswer>(Bytes(0xEE, StatusPayload, 1, Jan2026Bytes), 1);
            Assert.Equal(Jan2026, answer.InfoTimeStamp.Value.ToUniversalTime());
            // Serializing ReportDescription gives back the single payload byte 0x91 that it was
            // read from.
            Assert.Equal(new byte[] { 0x91 }, answer.ReportDescription.ToBytes());
        }

        [Fact]
        public void OptionalFieldsMayBeMissingAndRequiredOnesMayNot()
        {
            // Revisions read as two bytes joined into a number, so 3,2 gives 302 and 1,5 gives
            // 105.
            var withBootloader = SerializedStuct.fromBytes<GetNodeRevisionAnswer>(new byte[] { 3, 2, 1, 0, 1, 0x40, 1, 5 }, 0);
            Assert.Equal(105, withBootloader.BootloaderRevision.ToInt());
            var without = SerializedStuct.fromBytes<GetNodeRevisionAnswer>(new byte[] { 3, 2, 1, 0, 1, 0x40 }, 0);
            Assert.Equal(302, without.SoftwareRevision.ToInt());
            Assert.Null(without.BootloaderRevision);
            // Three bytes are fewer than the required fields need, so the read throws instead of
            // returning a partial answer.
            Assert.Throws<Serializer.Serializer.WrongMessageSizeException>(() => SerializedStuct.fromBytes<GetNodeRevisionAnswer>(new byte[] { 3, 2, 1 }, 0));
        }
    }
}
