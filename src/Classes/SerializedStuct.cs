using System;
using Serializer;

namespace Classes
{
	/// <summary>
	/// Base of every message and struct; the properties marked with SerializedType make its bytes.
	/// </summary>
	public class SerializedStuct
	{
		public byte[] ToBytes ()
		{
			return Serializer.Serializer.ToBytes (this);
		}

		public static T fromBytes<T> (byte[] data, int offset)
		{
			return Serializer.Serializer.FromBytes<T> (data, offset);
		}
	}

	/// <summary>
	/// An answer relayed from a node; the gateway header carries the node's battery state.
	/// </summary>
	public class NodeAnswerStuct : SerializedStuct
	{
		public BatteryImpedance BatteryImpedance { get; set; }
	}

	/// <summary>
	/// Stands for a node command whose answer carries nothing.
	/// </summary>
	public class VoidNodeAnswer : NodeAnswerStuct
	{
	}

	/// <summary>
	/// Marks the 'E' batch requests.
	/// </summary>
	public interface BatchStruct
	{
	}
}
