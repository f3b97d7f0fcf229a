/*
 * Converts raw sensor integers to and from physical values per DataFormat and supplies display
 * text for them. EncodeValue and DecodeValue apply an offset and scale chosen by format, and
 * DecodeValue also maps certain raws to -273.15. FormatValueText decodes and adds a prefix letter
 * and unit. SensorStruct holds one sensor's serialized fields, and its untagged getters build on
 * the converter, with isActive choosing between normal and unplugged text and icons. The remaining
 * types describe an 'R' status exchange whose answer carries three SensorStruct entries.
 */
using System;
using Serializer;

namespace Classes
{
	public static class Converter
	{

		/// <summary>
		/// Adds the format's offset, scales, and truncates in the uint cast. For example, 25.5 in
		/// TEMP16_M202_P453 gives (25.5 + 202) * 100 = 22750, and in TEMP15_M202_P453 it gives
		/// (25.5 + 202) * 50 = 11375. Formats without a case are cast unchanged.
		/// </summary>
		public static uint EncodeValue(DataFormat format, double value)
		{
			switch (format) {
			case DataFormat.TEMP_M100_P309:
				return (uint)((value + 100) * 10);
			case DataFormat.RHUM_0_100:
				return (uint)((value) * 10);
			case DataFormat.AC_CURR_0_10A:
				return (uint)(value / 10);
			case DataFormat.LIQUID_0_100:
				return (uint)(value * 10);
			case DataFormat.TEMP16_M202_P453:
				return (uint)((value+202) * 100);
			case DataFormat.TEMP15_M202_P453:
				return (uint)((value + 202) * 50);
			case DataFormat.BAT_10mV:
				return (uint)((value -1.51) / 10);
			case DataFormat.CENTS16BIT:
				return (uint)(value * 100);
			default:
				return (uint)value;
			}
		}

		/// <summary>
		/// Reverses the per-format scaling. Some raws return -273.15 instead of a reading: 0 for
		/// the 16- and 15-bit formats, and 0x7FFE or any raw with bit 15 set for the two M202
		/// tenth-degree formats.
		/// </summary>
		public static double DecodeValue(DataFormat format, uint rawValue)
		{
			switch (format) {
			case DataFormat.TEMP_M100_P309:
				{
					// Raw 1253 gives 125.3 - 100 = 25.3; raw 10 gives -99, so with the check below
					// every raw from 0 to 10 returns -273.15.
					double value = ((float)rawValue / 10) - 100;
					if (value <= -99)
						value = -273.15f; // calibrated 0 point
					return value;
				}
			case DataFormat.RHUM_0_100:
				return ((float)rawValue / 10);
			case DataFormat.VOLT_10mV:
				// 10 mV steps, in volts as FormatValueText and the DTA unit show them: 330 gives 3.3.
				return ((float)rawValue / 100);
			case DataFormat.AC_CURR_0_10A:
				return ((float)rawValue * 10);
			case DataFormat.LIQUID_0_100:
				return ((float)rawValue / 10);
			// Raw 22750 gives (22750 - 20200) / 100 = 25.5, undoing EncodeValue.
			case DataFormat.TEMP16_M202_P453:
				if(rawValue == 0)
					return -273.15f; // calibrated 0 point
				// 0.01 steps from -202; the double literal keeps the subtraction signed below 0 °C.
				return ((rawValue - 20200d) / 100d);
			// Raw 11375 doubles to 22750 and gives 25.5, undoing EncodeValue's factor of 50.
			case DataFormat.TEMP15_M202_P453:
				if (rawValue == 0)
					return -273.15f; // calibrated 0 point
				// 0.02 steps from -202, signed like the format above.
				return ((rawValue * 2 - 20200d) / 100d);
			// The subtraction is done in double, so raws below 2020 decode below zero: raw 1920
			// gives (1920 - 2020) / 10 = -10.0. The next format uses identical steps.
			case DataFormat.TEMP_M202_P207:
				if (rawValue == 0x7FFE)
					return -273.15f;
				if ((rawValue & 0x8000) != 0)
					return -273.15f;
				return ((rawValue - 2020d) / 10d);							
			case DataFormat.TEMP_M202_P3050:
				if (rawValue == 0x7FFE)
					return -273.15f;
				if ((rawValue & 0x8000) != 0)
					return -273.15f;
				return ((rawValue - 2020d) / 10d);	

				case DataFormat.CENTS16BIT:
				return ((rawValue) / 100d);
			default:
				return rawValue;
			}
		}

		/// <summary>
		/// Always decodes before formatting: VOLT_10mV raw 330 prints "V 3.3V" and TEMP_M100_P309
		/// raw 1253 prints "T 25.3°C". Formats without a case, including both M202 tenth-degree
		/// ones, print "? " and the decoded number.
		/// </summary>
		public static string FormatValueText(DataFormat format, uint rawValue)
		{
			switch (format) {
			case DataFormat.VOLT_10mV:
				return string.Format ("V {0:0.0}V", DecodeValue(format, rawValue));
			case DataFormat.TEMP_M100_P309:
				return string.Format ("T {0:0.0}°C", DecodeValue(format, rawValue));
			case DataFormat.TEMP16_M202_P453:
			case DataFormat.TEMP15_M202_P453:
				return string.Format ("T {0:0.00}°C", DecodeValue(format, rawValue));
			case DataFormat.RHUM_0_100:
				return string.Format ("H {0:0.0}%", DecodeValue(format, rawValue));
			case DataFormat.AC_CURR_0_10A:
				return string.Format ("A {0}mA", DecodeValue(format, rawValue));
			case DataFormat.LIQUID_0_100:
				return string.Format ("L {0:0.0}%", DecodeValue(format, rawValue));
			case DataFormat.CENTS16BIT:
				return string.Format ("$ {0:0.00}", DecodeValue(format, rawValue));
			default:
				return string.Format ("? {0}", DecodeValue(format, rawValue));
			}
		}
	}

	/// <summary>
	/// Only Type, Format, Value and Period carry SerializedType tags; the other properties are
	/// recomputed from them on each read.
	/// </summary>
	public class SensorStruct : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public SensorType Type{ get; set; }
		[SerializedType (Coding.Byte)]
		public DataFormat Format{ get; set; }
		[SerializedType (Coding.Integer2)]
		public uint Value{ get; set; }
		public string FormatedValue{ get { return Converter.FormatValueText(Format, Value); } }


		[SerializedType (Coding.Byte)]
		public MeasurementPeriod Period{ get; set; }


		public bool isExist
		{
			get
			{
					if (Type == SensorType.Disabled) 
					return false;
				return true;
			}
		}

		/// <summary>
		/// Active means present with a nonzero raw value; a present sensor reporting raw 0 is shown
		/// as unplugged, even where 0 would decode to a number.
		/// </summary>
		public bool isActive
		{
			get
			{
				if (!isExist)
					return false;
				if (Value == 0)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Any inactive sensor gets "Sensor Unplugged!" whatever its format; active ones get a
		/// label chosen by format.
		/// </summary>
		public string iconTooltip
		{
			get
			{
				switch(Format)
				{
				case DataFormat.TEMP_M100_P309:
				case DataFormat.TEMP16_M202_P453:
				case DataFormat.TEMP15_M202_P453:
					if ( isActive )
						return "Temperature Sensor";
					else
						return "Sensor Unplugged!";
				case DataFormat.RHUM_0_100:
					if ( isActive )
						return "Humidity Sensor";
					else
						return "Sensor Unplugged!";
				case DataFormat.AC_CURR_0_10A:
					if ( isActive )
						return "AC Current Sensor";
					else
						return "Sensor Unplugged!";
				case DataFormat.LIQUID_0_100:
					if ( isActive )
						return "Liquid Sensor";
					else
						return "Sensor Unplugged!";
				case DataFormat.CENTS16BIT:
					if ( isActive )
						return "Power Consumption Sensor";
					else
						return "Sensor Unplugged!";
				default:
					if ( isActive )
						return "Unknown Sensor";
					else
						return "Sensor Unplugged!";
				}
			}
		}


		/// <summary>
		/// Only four formats have their own icon names. The 16- and 15-bit temperature formats get
		/// the temperature tooltip but fall to the unknown icon names here. Inactive sensors get
		/// the _disabled_gif names.
		/// </summary>
		public string icon
		{
			get
			{
				switch(Format)
				{
				case DataFormat.TEMP_M100_P309:
					if ( isActive )
						return "sensor_temperature";
					else
						return "sensor_temperature_disabled_gif";
				case DataFormat.RHUM_0_100:
					if ( isActive )
						return "sensor_humidity";
					else
						return "sensor_humidity_disabled_gif";
				case DataFormat.AC_CURR_0_10A:
					if ( isActive )
						return "sensor_current";
					else
						return "sensor_current_disabled_gif";
				case DataFormat.LIQUID_0_100:
					if ( isActive )
						return "sensor_liquid";
					else
						return "sensor_liquid_disabled_gif";
				default:
					if ( isActive )
						return "sensor_unknown";
					else
						return "sensor_unknown_disabled_gif";
				}
			}
		}
	}
	/// <summary>
	/// Bit fields: a MeasurementPeriod under Bits4, three reserved bits under Bits3 and one
	/// BooleanBit, eight bits together.
	/// </summary>
	public class RF_Reports : SerializedStuct
	{
		[SerializedType (Coding.Bits4)]
		public MeasurementPeriod ReportPeriod { get; set; }
		[SerializedType (Coding.Bits3)]
		public byte Reserved { get; set; }
		[SerializedType (Coding.BooleanBit)]
		public Boolean IsDatalogReportEnabled { get; set; }
	}

	/// <summary>
	/// Answer to the 'R' request: RSSI, LogStat and the raw Bvolt, then three nested SensorStruct
	/// entries, a page count, report settings, node time and an info timestamp that, unlike
	/// NodeTime, uses the nullable coding.
	/// </summary>
	public class GetNodeStatusAnswer : NodeAnswerStuct
	{
		[SerializedType (Coding.Byte)]
				public RSSI RSSI{ get; set; }
		[SerializedType (Coding.Byte)]
				public byte LogStat{ get; set; }
		[SerializedType (Coding.Integer2)]
				public uint Bvolt{ get; set; }
		[SerializedType (Coding.Struct)]
				public SensorStruct Sensor1{ get; set; }
		[SerializedType (Coding.Struct)]
				public SensorStruct Sensor2{ get; set; }
		[SerializedType (Coding.Struct)]
				public SensorStruct Sensor3{ get; set; }
		[SerializedType (Coding.Integer2)]
				public uint Pages{ get; set; }
		[SerializedType (Coding.Struct)]
				public RF_Reports ReportDescription { get; set; }
		[SerializedType (Coding.DateTime01012001)]
				public DateTime NodeTime{ get; set; }

		[SerializedType (Coding.NullableDateTime01012001)]
				public DateTime? InfoTimeStamp{ get; set; }
	}

	public class GetNodeStatusRequest : SerializedStuct
    {
		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'R'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }
	}
}
