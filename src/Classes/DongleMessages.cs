/*
 * Defines the byte layouts of the requests the gateway handles itself and of the answers it
 * returns, for Serializer to turn into bytes and back. Each request's Command has only a getter
 * that returns a constant, so ToBytes always puts that byte first. Reading a request back leaves
 * the constant untouched, because Serializer assigns only writable properties. Answers are read
 * from the payload with fromBytes. The empty answer classes have no marked properties, so they
 * read zero bytes and serialize to an empty array.
 */
using System;
using Serializer;

namespace Classes
{
	// Requests the gateway answers itself: each is its command byte, then what the caller sets.

	public class DongleGetStatusRequest : SerializedStuct
	{
		/// <summary>
		/// The only marked property, so the whole request is the single byte 0x01.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x01; } }
	}

	public class DongleSetTimeRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x02; } }
	}

	public class DongleGetEEPROMTextRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x03; } }
	}

	public class DongleSetEEPROMTextRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x04; } }
	}

	public class DongleWatchdogRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x05; } }
	}

	public class DongleSetOutputRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x06; } }
	}

	public class DongleRestarWiFiRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x07; } }
	}

	public class DongleMezRevisionRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x08; } }
	}

	public class DongleMezStatusRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x09; } }
	}

	/// <summary>
	/// The owner is kept by the old USB gateway only.
	/// </summary>
	public class ReadGatewayOwnerRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x0A; } }
	}

	public class WriteGatewayOwnerRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x0B; } }
		/// <summary>
		/// With OwnerID 0x01020304 the request is 0B 01 02 03 04: the command, then the owner as
		/// four bytes, most significant first.
		/// </summary>
		[SerializedType (Coding.Integer4)]
		public uint OwnerID { get; set; }
	}

	public class ReadRFReportRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x10; } }
	}

	public class GetRFTAlarmRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x11; } }
	}

	public class GetDatalogReportRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x12; } }
	}

	public class GetRFTStatusRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x13; } }
	}

	public class RFTRevisionRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x14; } }
	}

	public class RFTSessionStartRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x15; } }
	}

	public class RFTSessionStopRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x16; } }
	}

	public class RFTRelayRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x17; } }
	}

	public class RFCollectRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x18; } }
	}

	public class ReadCollectedRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x19; } }
	}

	// Answers: the payload after the gateway's 15-byte header.

	public class DongleGetRevisionAnswer : SerializedStuct
	{
		/// <summary>
		/// Read in place as two bytes, major then minor, so with the build byte this answer takes
		/// three bytes. Major 20 and minor 14 print as 20.14 and compare as 2014.
		/// </summary>
		[SerializedType (Coding.Struct)]
		public Revision FirmwareRevision { get; set; }
		[SerializedType (Coding.Byte)]
		public byte FirmwareBuildNumber { get; set; }
	}

	/// <summary>
	/// Seconds since the radio last answered and since it was last asked.
	/// </summary>
	public class RFTRevisionAnswer : SerializedStuct
	{
		/// <summary>
		/// Each count is a single byte, so it runs from 0 to 255.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public byte SINCE_RPLY { get; set; }
		[SerializedType (Coding.Byte)]
		public byte SINCE_RQ { get; set; }
	}

	public class ReadGatewayOwnerAnswer : SerializedStuct
	{
		/// <summary>
		/// Four bytes, most significant first, the same layout WriteGatewayOwnerRequest sends.
		/// </summary>
		[SerializedType (Coding.Integer4)]
		public uint OwnerID { get; set; }
	}

	/// <summary>
	/// A node's report; ReportTime is when it was received.
	/// </summary>
	public class ReadRFReportAnswer : SerializedStuct
	{
		/// <summary>
		/// The payload is 17 bytes: serial 3, alarm source 1, flags 1, then three sensors of type
		/// 1, format 1 and value 2. A serial above 16777215 loses its top byte on write.
		/// </summary>
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		/// <summary>
		/// Has no SerializedType, so Serializer neither reads nor writes it. After fromBytes it
		/// holds default(DateTime) until it is assigned.
		/// </summary>
		public DateTime ReportTime { get; set; }
		[SerializedType (Coding.Struct)]
		public AlarmSrc AlarmSrc { get; set; }
		[SerializedType (Coding.Byte)]
		public AlarmFlags AlarmFlags { get; set; }
		[SerializedType (Coding.Byte)]
		public SensorType Sensor1Type { get; set; }
		[SerializedType (Coding.Byte)]
		public DataFormat Sensor1Format { get; set; }
		/// <summary>
		/// The raw two-byte value, widened to uint. Its meaning depends on Sensor1Format, which is
		/// why Converter.FormatValueText takes both.
		/// </summary>
		[SerializedType (Coding.Integer2)]
		public uint Sensor1Value { get; set; }
		[SerializedType (Coding.Byte)]
		public SensorType Sensor2Type { get; set; }
		[SerializedType (Coding.Byte)]
		public DataFormat Sensor2Format { get; set; }
		[SerializedType (Coding.Integer2)]
		public uint Sensor2Value { get; set; }
		[SerializedType (Coding.Byte)]
		public SensorType Sensor3Type { get; set; }
		[SerializedType (Coding.Byte)]
		public DataFormat Sensor3Format { get; set; }
		[SerializedType (Coding.Integer2)]
		public uint Sensor3Value { get; set; }
	}

	public class GetRFTAlarmAnswer : SerializedStuct
	{
		[SerializedType (Coding.Integer3)]
		public uint SerialNumber { get; set; }
		/// <summary>
		/// Four bytes of seconds since Serializer's Epoch2001, turned into local time on read. The
		/// whole alarm is 9 bytes.
		/// </summary>
		[SerializedType (Coding.DateTime01012001)]
		public DateTime AlarmTimeStamp { get; set; }
		[SerializedType (Coding.Struct)]
		public AlarmSrc AlarmSrc { get; set; }
		[SerializedType (Coding.Byte)]
		public AlarmFlags AlarmFlags { get; set; }
	}

	/// <summary>
	/// No marked properties, so reading consumes no bytes and any payload is ignored. The same
	/// holds for every empty answer below.
	/// </summary>
	public class DongleGetStatusAnswer : SerializedStuct
	{
	}

	public class DongleGetEEPROMTextAnswer : SerializedStuct
	{
	}

	public class DongleSetEEPROMTextAnswer : SerializedStuct
	{
	}

	public class DongleWatchdogAnswer : SerializedStuct
	{
	}

	public class DongleRestarWiFiAnswer : SerializedStuct
	{
	}

	public class DongleMezRevisionAnswer : SerializedStuct
	{
	}

	public class DongleMezStatusAnswer : SerializedStuct
	{
	}

	public class GetDatalogReportAnswer : SerializedStuct
	{
	}

	public class GetRFTStatusAnswer : SerializedStuct
	{
	}

	public class ReadCollectedAnswer : SerializedStuct
	{
	}

	/// <summary>
	/// What a batch request gets back.
	/// </summary>
	public class RefreshBatchAnswer : SerializedStuct
	{
	}
}
