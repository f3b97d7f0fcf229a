using System;
using Serializer;

namespace Classes
{
	/// <summary>
	/// Two bytes; ToInt gives major * 100 + minor, so 20.14 compares as 2014.
	/// </summary>
	public class Revision : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Major { get; set; }
		[SerializedType (Coding.Byte)]
		public byte Minor { get; set; }

		public int ToInt ()
		{
			return Major * 100 + Minor;
		}

		public override string ToString ()
		{
			return string.Format ("{0}.{1:00}", Major, Minor);
		}
	}

	/// <summary>
	/// One byte: the source of an alarm.
	/// </summary>
	public class AlarmSrc : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Source { get; set; }
	}

	public class DateTimeWrapper : SerializedStuct
	{
		[SerializedType (Coding.DateTime01012001)]
		public DateTime Value { get; set; }
	}

	/// <summary>
	/// A node's alarm tasks, as SetAlarmBatchRequest sends them and the code 3 prompt reports them.
	/// </summary>
	public class AlarmTasks : SerializedStuct
	{
	}
}
