namespace Classes
{
	/// <summary>
	/// RF power, lowest first: Gateway steps up through them in this order.
	/// </summary>
	public enum Range : byte
	{
		Low,
		Medium,
		High,
		VeryHigh,
		Extreme
	}

	public enum DomPass : byte
	{
		Domain,
		Password
	}

	/// <summary>
	/// Values 0 to 15, so a period fits in four bits.
	/// </summary>
	public enum MeasurementPeriod : byte
	{
		SensorIsNotLogged,
		_1_Sec,
		_2_Sec,
		_5_Sec,
		_10_Sec,
		_15_Sec,
		_30_Sec,
		_1_Min,
		_2_Min,
		_5_Min,
		_10_Min,
		_15_Min,
		_30_Min,
		_1_Hour,
		_2_Hours,
		_6_Hours
	}

	public enum DataFormat : byte
	{
		NONE = 0,
		TEMP_M100_P309,
		RHUM_0_100,
		VOLT_10mV,
		AC_CURR_0_10A,
		LIQUID_0_100,
		BAT_10mV,
		TEMP16_M202_P453,
		TEMP15_M202_P453,
		CENTS16BIT,
		TEMP_M202_P207,
		TEMP_M202_P3050,
		NoSensor = 0xFF
	}

	public enum SensorType : byte
	{
		Disabled = 0
	}

	/// <summary>
	/// The type byte after 0x1B 0x01 in a log page; Location is 9, as Gateway writes it.
	/// </summary>
	public enum SpecialMessageType : byte
	{
		NewMissionStart = 1,
		UpdateRuntimeSensor,
		UpdateSensor1,
		UpdateSensor2,
		UpdateSensor3,
		LastMeasurementDateTime,
		UserComment,
		UserSelectedUserInfo,
		Location,
		UserSelectedUserInfoEx
	}

	/// <summary>
	/// Signal strength as the node reports it, one byte.
	/// </summary>
	public enum RSSI : byte
	{
	}

	public enum RFNodeType : byte
	{
	}

	/// <summary>
	/// The low nibble of the battery byte in the gateway header.
	/// </summary>
	public enum BatteryImpedance : byte
	{
	}

	[System.Flags]
	public enum AlarmFlags : byte
	{
	}

	public enum PrescriptCommand : byte
	{
		Sleep,
		StopOrRun
	}

	/// <summary>
	/// One byte each in a batch request's ReplyDescriptors.
	/// </summary>
	public enum BatchFields : byte
	{
	}
}
