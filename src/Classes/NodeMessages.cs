/*
 * Lays out the requests relayed through the gateway to one node, and the answers that come back.
 * Every request starts with an ASCII command letter, a one-byte Group and the node's serial as
 * three big-endian bytes, so the first five bytes share one layout. The UDB answers derive from
 * NodeAnswerStuct, whose BatteryImpedance has no SerializedType and so stays outside the bytes.
 */
using System;
using Serializer;

namespace Classes
{
	// Requests relayed to a node: the command byte, then Group and NodeSerialID as GetNodeRevisionRequest.

	/// <summary>
	/// Wakes a node at the given power, with the access the node is asked with.
	/// </summary>
	public class WakeUpNodeRequest : SerializedStuct
	{
		/// <summary>
		/// The letter is sent as its one-byte character code. With the fields below the whole
		/// request is 11 bytes: 1 + 1 + 3 + 1 + 1 + 4.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'W'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		/// <summary>
		/// Sent as the enum's byte value, so Range.Low goes out as 0 and Range.Extreme as 4.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public Range RFPower { get; set; }
		/// <summary>
		/// Domain is 0 and Password is 1. The value tells which of the two the following four bytes
		/// hold.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public DomPass DomPass { get; set; }
		[SerializedType (Coding.Integer4)]
		public uint DomainOrPassword { get; set; }
	}

	public class RunPrescriptRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'P'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
		/// <summary>
		/// Sleep goes out as 0 and StopOrRun as 1, followed by one parameter byte, so the request
		/// is 7 bytes.
		/// </summary>
		[SerializedType (Coding.Byte)]
		public PrescriptCommand PrescriptCommand { get; set; }
		[SerializedType (Coding.Byte)]
		public byte PrescriptParam { get; set; }
	}

	/// <summary>
	/// The UDB reads and write carry only the common five bytes after their letter.
	/// </summary>
	public class ReadNodeTasksUDBRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'T'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
	}

	public class ReadNodeLogsUDBRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'L'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
	}

	public class ReadNodeBinaryUDBRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'B'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
	}

	public class ReadNodeTextUDBRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'X'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
	}

	public class WriteNodeTextUDBRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'Y'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
	}

	/// <summary>
	/// Unlike the UDB answers, this one does not derive from NodeAnswerStuct. It has no marked
	/// properties, so it reads nothing from the payload.
	/// </summary>
	public class WakeUpNodeAnswer : SerializedStuct
	{
	}

	public class ReadNodeTasksUDBAnswer : NodeAnswerStuct
	{
	}

	public class ReadNodeLogsUDBAnswer : NodeAnswerStuct
	{
	}

	public class ReadNodeBinaryUDBAnswer : NodeAnswerStuct
	{
	}

	public class ReadNodeTextUDBAnswer : NodeAnswerStuct
	{
	}
}
