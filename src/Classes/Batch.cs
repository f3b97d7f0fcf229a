/*
 * Declares six batch requests that share one header and differ only in the tail after it. Each
 * class repeats the same 19 header properties in the same order, ending with ReplyDescriptors. A
 * get-only selector byte follows, and its value picks the tail: 0x01 download log, 0x02 start
 * logger, 0x03 set alarm, 0x04 set report, 0x05 read security and 0x06 write security. Every
 * property carries a SerializedType attribute naming the coding for its value, and the classes
 * hold no logic or shared state. The header is copied into each class rather than inherited, so a
 * change to it has to be made in all six.
 */
using System;
using Serializer;
using TempReport.API;

namespace Classes
{
	// 0x45 The Base command is made of 19 fields. And a tail that depends on the function to be executed.

	public class SetReportBatchRequest : SerializedStuct,BatchStruct
	{
		/// <summary>
		/// Command has no setter and always returns (byte)'E', which is 0x45, so every request here
		/// carries the same command byte; only the selector byte after ReplyDescriptors tells the
		/// six layouts apart.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'E';} }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		/// <summary>
		/// The serial is stored in a uint but tagged Integer3, while the security words further
		/// down use Integer4; the tag, not the C# type, decides the coding, so keep the two in step
		/// if either changes.
		/// </summary>
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		/// <summary>
		/// RFPower is a Range and DomPass below is a DomPass enum, yet both are tagged Byte, so
		/// their values go out under the same coding as the plain byte fields.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public Range RFPower { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WakeupDiration { get; set; }
		[SerializedType (Coding.Byte)]
		public DomPass DomPass { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint DomainOrPassword { get; set; }
		[SerializedType (Coding.Byte)]
		public byte BatchNumber { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WkpRtrLim { get; set; }
		[SerializedType (Coding.Byte)]
		public byte NumberOfRetries { get; set; }
		/// <summary>
		/// Both header timestamps use the non-nullable DateTime01012001 coding, so they always need
		/// a value; the tails use the nullable variant where a timestamp may be absent.
		/// </summary>
		[SerializedType (Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckDomain { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword1 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword2 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword3 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword4 { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }
		/// <summary>
		/// ReplyDescriptors is the last header field and the only one holding an element array
		/// under LengthAndBytes; everything after it in each class is that class's own tail.
		/// </summary>
		[SerializedType (Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }

		// Here comes the specific function to call. Set_Report

		[SerializedType (Coding.Byte)]
		public Byte SetAlarmOptionalField { get { return 0x04; } }
		/// <summary>
		/// Set-report tail after the fixed 0x04 selector: ReportTask is a MeasurementPeriod tagged
		/// Byte and DatalogTask a plain byte, both set by the caller.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public MeasurementPeriod ReportTask { get; set; }
		[SerializedType (Coding.Byte)]
		public byte DatalogTask { get; set; }
	}

	/// <summary>
	/// Start-logger request: the shared header, then a tail selected by 0x02. The tail holds an
	/// optional mission timestamp, one MeasurementPeriod for each of three sensors, and the
	/// location and mission comment as byte arrays under LengthAndBytes.
	/// </summary>
	public class StartLoggerBatchRequest : SerializedStuct,BatchStruct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'E';} }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		[SerializedType (Coding.Byte)]
		public Range RFPower { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WakeupDiration { get; set; }
		[SerializedType (Coding.Byte)]
		public DomPass DomPass { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint DomainOrPassword { get; set; }
		[SerializedType (Coding.Byte)]
		public byte BatchNumber { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WkpRtrLim { get; set; }
		[SerializedType (Coding.Byte)]
		public byte NumberOfRetries { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckDomain { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword1 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword2 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword3 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword4 { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }


		/// <summary>
		/// The property name is shared with the set-report and set-alarm classes; here it returns
		/// 0x02, and only that returned value distinguishes this tail from theirs.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public Byte SetAlarmOptionalField { get { return 0x02; } }
		/// <summary>
		/// DateTime? under the NullableDateTime01012001 coding, so a request can be built with no
		/// mission timestamp, unlike the header timestamps.
		/// </summary>
		[SerializedType (Coding.NullableDateTime01012001)]
		public DateTime? MissionTimeStamp { get; set; }
		[SerializedType (Coding.Byte)]
		public MeasurementPeriod Sensor1Interval { get; set; }
		[SerializedType (Coding.Byte)]
		public MeasurementPeriod Sensor2Interval { get; set; }
		[SerializedType (Coding.Byte)]
		public MeasurementPeriod Sensor3Interval { get; set; }
		/// <summary>
		/// Location and MissionComment are raw bytes; any text must be turned into bytes by the
		/// caller, since nothing in this class converts strings.
		/// </summary>
		[SerializedType (Coding.LengthAndBytes)]
		public byte[] Location { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public byte[] MissionComment { get; set; }
	}

	/// <summary>
	/// Read-security request: after the header the tail is entirely constant, selector 0x05
	/// followed by two fixed bytes, so the caller sets only header fields.
	/// </summary>
	public class ReadSecurityBatchRequest : SerializedStuct,BatchStruct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'E';} }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		[SerializedType (Coding.Byte)]
		public Range RFPower { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WakeupDiration { get; set; }
		[SerializedType (Coding.Byte)]
		public DomPass DomPass { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint DomainOrPassword { get; set; }
		[SerializedType (Coding.Byte)]
		public byte BatchNumber { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WkpRtrLim { get; set; }
		[SerializedType (Coding.Byte)]
		public byte NumberOfRetries { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckDomain { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword1 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword2 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword3 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword4 { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }


		[SerializedType (Coding.Byte)]
		public Byte OptionalFieldType { get { return 0x05; } }
		/// <summary>
		/// Both bytes are get-only constants emitted after the selector; editing either value
		/// changes every read-security request built from this class.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public Byte StaticByte1 { get { return 0x0E;} }
		[SerializedType (Coding.Byte)]
		public Byte StaticByte2 { get { return 0x3F;} }
	}

	/// <summary>
	/// Write-security request: the tail selected by 0x06 holds a mask byte and a domain word. Next
	/// come rights for that domain and for the alien domain, then four password words each followed
	/// by its rights. All four password comments come last rather than beside their passwords.
	/// </summary>
	public class WriteSecurityBatchRequest : SerializedStuct,BatchStruct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'E';} }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		[SerializedType (Coding.Byte)]
		public Range RFPower { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WakeupDiration { get; set; }
		[SerializedType (Coding.Byte)]
		public DomPass DomPass { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint DomainOrPassword { get; set; }
		[SerializedType (Coding.Byte)]
		public byte BatchNumber { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WkpRtrLim { get; set; }
		[SerializedType (Coding.Byte)]
		public byte NumberOfRetries { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckDomain { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword1 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword2 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword3 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword4 { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }


		[SerializedType (Coding.Byte)]
		public Byte OptionalFieldType { get { return 0x06; } }
		[SerializedType (Coding.Byte)]
		public byte Mask { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint Domain { get; set; }
		/// <summary>
		/// Every Permissions field in this tail is tagged Integer2, while the domain and password
		/// words are Integer4.
		/// </summary>
		[SerializedType (Coding.Integer2)]
		public Permissions DomainAccessRights { get; set; }
		[SerializedType (Coding.Integer2)]
		public Permissions AlienDomainAccessRights { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint Password0 { get; set; }
		[SerializedType (Coding.Integer2)]
		public Permissions Password0AccessRights { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint Password1 { get; set; }
		[SerializedType (Coding.Integer2)]
		public Permissions Password1AccessRights { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint Password2 { get; set; }
		[SerializedType (Coding.Integer2)]
		public Permissions Password2AccessRights { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint Password3 { get; set; }
		[SerializedType (Coding.Integer2)]
		public Permissions Password3AccessRights { get; set; }
		/// <summary>
		/// The four comments follow all the password and rights pairs, in password order 0 to 3,
		/// each as bytes under LengthAndBytes.
		/// </summary>
		[SerializedType (Coding.LengthAndBytes)]
		public byte[] Password0Comment { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public byte[] Password1Comment { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public byte[] Password2Comment { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public byte[] Password3Comment { get; set; }
	}

	// 0x45 The Base command is made of 19 fields. And a tail that depends on the function to be executed.
	// Here comes the function related fields.
 

	public class DownloadLogBatchRequest : SerializedStuct,BatchStruct
	{
		/// <summary>
		/// Download-log request: the shared header, then a tail selected by 0x01. The tail holds
		/// the last mission timestamp the caller knows (nullable), a top page number tagged
		/// Integer3 and a page window map as raw bytes.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'E';} }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		[SerializedType (Coding.Byte)]
		public Range RFPower { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WakeupDiration { get; set; }
		[SerializedType (Coding.Byte)]
		public DomPass DomPass { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint DomainOrPassword { get; set; }
		[SerializedType (Coding.Byte)]
		public byte BatchNumber { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WkpRtrLim { get; set; }
		[SerializedType (Coding.Byte)]
		public byte NumberOfRetries { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckDomain { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword1 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword2 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword3 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword4 { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }


		[SerializedType (Coding.Byte)]
		public Byte DownloadOptionalField { get { return 0x01; } }
		[SerializedType (Coding.NullableDateTime01012001)]
		public DateTime? LastKnownMissionTimeStamp { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint TopPageNumber { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public byte[] PageWindowMap { get; set; }
	}

	/// <summary>
	/// Set-alarm request: the shared header, then selector 0x03, an AlarmTasks value under the
	/// Struct coding and two reserved bytes.
	/// </summary>
	public class SetAlarmBatchRequest : SerializedStuct,BatchStruct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'E';} }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		[SerializedType (Coding.Byte)]
		public Range RFPower { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WakeupDiration { get; set; }
		[SerializedType (Coding.Byte)]
		public DomPass DomPass { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint DomainOrPassword { get; set; }
		[SerializedType (Coding.Byte)]
		public byte BatchNumber { get; set; }
		[SerializedType (Coding.Byte)]
		public byte WkpRtrLim { get; set; }
		[SerializedType (Coding.Byte)]
		public byte NumberOfRetries { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime InfoTimeStamp { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime SecurityTimeStamp { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckDomain { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword1 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword2 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword3 { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint SecurityCheckPassword4 { get; set; }
		[SerializedType (Coding.DateTime01012001)]
		public DateTime NewDateTime { get; set; }
		[SerializedType (Coding.LengthAndBytes)]
		public BatchFields[] ReplyDescriptors { get; set; }
		[SerializedType (Coding.Byte)]
		public Byte SetAlarmOptionalField { get { return 0x03; } }
		[SerializedType (Coding.Struct)]
		public AlarmTasks Task { get; set; }
		/// <summary>
		/// The getter allocates a fresh two-element array on each read, and new arrays are
		/// zero-filled, so the reserved bytes are always zero; keep the array length equal to the 2
		/// passed with ReservedBytes.
		/// </summary>
		[SerializedType (Coding.ReservedBytes,2)]
		public Byte[] Alarm1Message { get { return new Byte[2]; } }
	}
 }
