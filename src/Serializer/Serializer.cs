/*
 * Converts objects to and from wire bytes by reflection over the properties marked with
 * SerializedType. It walks the class chain from the topmost base down, and within each class it
 * takes properties in metadata-token order. Integers are big-endian at fixed widths. Adjacent bit
 * codings are packed together, first field highest, and padded to whole bytes. Struct fields
 * recurse into the same walk. Reading moves one position through the buffer and throws
 * WrongMessageSizeException when the data ends before a required field. Optional fields are
 * skipped once the buffer is used up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Serializer
{
	/// <summary>
	/// Marks a property as part of the wire layout; properties go out in declaration order.
	/// </summary>
	[AttributeUsage (AttributeTargets.Property)]
	public class SerializedTypeAttribute : Attribute
	{
		public Coding Coding { get; private set; }
		/// <summary>
		/// Used only by ReservedBytes, as the count of zero bytes. It stays 0 under the
		/// one-argument constructor.
		/// </summary>
		public int Length { get; private set; }

		public SerializedTypeAttribute (Coding coding)
		{
			Coding = coding;
		}

		public SerializedTypeAttribute (Coding coding, int length)
		{
			Coding = coding;
			Length = length;
		}
	}

	/// <summary>
	/// A field that an answer may leave out; when the data ends before it, it stays unset.
	/// </summary>
	[AttributeUsage (AttributeTargets.Property)]
	public class OptionalAttribute : Attribute
	{
	}

	/// <summary>
	/// Writes and reads the properties marked with SerializedType, base class first.
	/// </summary>
	public static class Serializer
	{
		public class WrongMessageSizeException : Exception
		{
			public WrongMessageSizeException (string message) : base (message) { }
		}

		/// <summary>
		/// Dates travel as whole seconds counted from this UTC instant.
		/// </summary>
		static readonly DateTime Epoch2001 = new DateTime (2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Bytes of the big-endian integer codings.
		/// </summary>
		static readonly Dictionary<Coding, int> IntegerWidth = new Dictionary<Coding, int> {
			{ Coding.Byte, 1 }, { Coding.Integer2, 2 }, { Coding.Integer3, 3 }, { Coding.Integer4, 4 }
		};

		class Field
		{
			public PropertyInfo Property;
			public SerializedTypeAttribute Type;
			public bool IsOptional;
			/// <summary>
			/// BooleanBit counts as one bit, and Bits1 to Bits7 as their offset from Bits1 plus
			/// one. A result of 0 marks a field that is not bit-packed.
			/// </summary>
			public int Bits { get { return Type.Coding == Coding.BooleanBit ? 1 : (Type.Coding >= Coding.Bits1 && Type.Coding <= Coding.Bits7 ? Type.Coding - Coding.Bits1 + 1 : 0); } }
		}

		static List<Field> Fields (Type type)
		{
			var chain = new List<Type> ();
			// Inserting at the front puts the base class first, so inherited fields come before
			// the derived class's own. Stopping at object leaves its members out.
			for (var t = type; t != null && t != typeof(object); t = t.BaseType)
				chain.Insert (0, t);
			var fields = new List<Field> ();
			foreach (var t in chain)
				foreach (var p in t.GetProperties (BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).OrderBy (p => p.MetadataToken)) {
					var a = p.GetCustomAttribute<SerializedTypeAttribute> ();
					if (a != null)
						fields.Add (new Field { Property = p, Type = a, IsOptional = p.GetCustomAttribute<OptionalAttribute> () != null });
				}
			return fields;
		}

		public static byte[] ToBytes (object value)
		{
			var result = new List<byte> ();
			Write (value, result);
			return result.ToArray ();
		}

		public static T FromBytes<T> (byte[] data, int offset)
		{
			int pos = offset;
			return (T)Read (typeof(T), data, ref pos);
		}

		static void Write (object value, List<byte> result)
		{
			var fields = Fields (value.GetType ());
			for (int i = 0; i < fields.Count; i++) {
				if (fields [i].Bits > 0) {
					ulong group = 0;
					int bits = 0;
					// Takes every following bit field into one group, each value masked to its
					// width. With a 1-bit field holding 1 and a 3-bit field holding 5, the group
					// is binary 1101 and bits is 4.
					for (; i < fields.Count && fields [i].Bits > 0; i++) {
						group = (group << fields [i].Bits) | (Convert.ToUInt64 (fields [i].Property.GetValue (value)) & ((1UL << fields [i].Bits) - 1));
						bits += fields [i].Bits;
					}
					// The inner loop stopped on the first non-bit field. Stepping back keeps the
					// outer loop's increment from skipping that field.
					i--;
					int bytes = (bits + 7) / 8;
					// Four bits round up to one byte, and the shift by 8 - 4 moves them to the
					// top: 1101 becomes 0xD0.
					WriteInteger (group << (bytes * 8 - bits), bytes, result);
					continue;
				}
				WriteField (fields [i], fields [i].Property.GetValue (value), result);
			}
		}

		static void WriteInteger (ulong value, int bytes, List<byte> result)
		{
			// Writes the most significant byte first. Bytes of value above the width are cut off.
			for (int b = bytes - 1; b >= 0; b--)
				result.Add ((byte)(value >> (8 * b)));
		}

		static uint Seconds (DateTime value)
		{
			double seconds = (value.ToUniversalTime () - Epoch2001).TotalSeconds;
			// Clamps dates before the epoch to 0, and dates past the uint range to uint.MaxValue,
			// before the cast.
			return (uint)Math.Max (0, Math.Min (uint.MaxValue, seconds));
		}

		static void WriteField (Field field, object value, List<byte> result)
		{
			switch (field.Type.Coding) {
			case Coding.Byte:
			case Coding.Integer2:
			case Coding.Integer3:
			case Coding.Integer4:
				// Goes through Int64 so enums and signed values widen alike. A negative value
				// keeps its two's-complement low bytes, so -1 as Integer2 writes FF FF.
				WriteInteger ((ulong)Convert.ToInt64 (value), IntegerWidth [field.Type.Coding], result);
				break;
			case Coding.LengthAndBytes:
				// A null array writes only a zero length byte.
				var array = (Array)value ?? new byte[0];
				result.Add ((byte)array.Length);
				foreach (var element in array)
					result.Add ((byte)Convert.ToInt64 (element));
				break;
			case Coding.Struct:
				// A null struct is written as a fresh default instance, so the layout keeps its
				// size. This needs a parameterless constructor.
				Write (value ?? Activator.CreateInstance (field.Property.PropertyType), result);
				break;
			case Coding.ReservedBytes:
				result.AddRange (new byte[field.Type.Length]);
				break;
			case Coding.DateTime01012001:
				WriteInteger (Seconds ((DateTime)value), 4, result);
				break;
			case Coding.NullableDateTime01012001:
				var date = (DateTime?)value;
				// Always five bytes: a flag byte, then four bytes of seconds. Null writes 00 00 00
				// 00 00.
				result.Add ((byte)(date.HasValue ? 1 : 0));
				WriteInteger (date.HasValue ? Seconds (date.Value) : 0, 4, result);
				break;
			default:
				throw new NotSupportedException ("Coding " + field.Type.Coding);
			}
		}

		static ulong ReadInteger (byte[] data, ref int pos, int bytes, Field field)
		{
			// The check runs before any byte is taken, so a short message leaves pos where it was.
			// The exception names the field that did not fit.
			if (pos + bytes > data.Length)
				throw new WrongMessageSizeException ("The message ends before " + field.Property.DeclaringType.Name + "." + field.Property.Name);
			ulong value = 0;
			for (int b = 0; b < bytes; b++)
				value = (value << 8) | data [pos++];
			return value;
		}

		static object ToPropertyType (Type type, ulong value)
		{
			if (type.IsEnum)
				return Enum.ToObject (type, value);
			if (type == typeof(bool))
				return value != 0;
			// Convert.ChangeType throws OverflowException when the value does not fit the property
			// type, such as 300 into a byte.
			return Convert.ChangeType (value, type);
		}

		static object Read (Type type, byte[] data, ref int pos)
		{
			object result = Activator.CreateInstance (type);
			var fields = Fields (type);
			for (int i = 0; i < fields.Count; i++) {
				// An Optional field is skipped only when every byte is consumed. A buffer that
				// ends partway through the field still throws.
				if (fields [i].IsOptional && pos >= data.Length)
					continue;
				if (fields [i].Bits > 0) {
					int first = i, bits = 0;
					for (; i < fields.Count && fields [i].Bits > 0; i++)
						bits += fields [i].Bits;
					int bytes = (bits + 7) / 8;
					// Reads the whole group as one integer and drops the padding bits, undoing the
					// left shift in Write. From 0xD0 this gives 1101.
					ulong group = ReadInteger (data, ref pos, bytes, fields [first]) >> (bytes * 8 - bits);
					// Walks back from the last field, because it holds the lowest bits. From 1101
					// the 3-bit field gets 5, then the 1-bit field gets 1.
					for (int f = i - 1; f >= first; f--) {
						Set (fields [f], result, ToPropertyType (fields [f].Property.PropertyType, group & ((1UL << fields [f].Bits) - 1)));
						group >>= fields [f].Bits;
					}
					i--;
					continue;
				}
				Set (fields [i], result, ReadField (fields [i], data, ref pos));
			}
			return result;
		}

		static void Set (Field field, object target, object value)
		{
			// Getter-only properties, such as the Command bytes, are read past but never assigned.
			if (field.Property.CanWrite)
				field.Property.SetValue (target, value);
		}

		static DateTime Date (ulong seconds)
		{
			// Dates come back in local time. Seconds converts them back to UTC on write.
			return Epoch2001.AddSeconds (seconds).ToLocalTime ();
		}

		static object ReadField (Field field, byte[] data, ref int pos)
		{
			Type type = field.Property.PropertyType;
			switch (field.Type.Coding) {
			case Coding.Byte:
			case Coding.Integer2:
			case Coding.Integer3:
			case Coding.Integer4:
				return ToPropertyType (type, ReadInteger (data, ref pos, IntegerWidth [field.Type.Coding], field));
			case Coding.LengthAndBytes:
				// One length byte, then that many single-byte elements, each converted to the
				// array's element type.
				int length = (int)ReadInteger (data, ref pos, 1, field);
				var array = Array.CreateInstance (type.GetElementType (), length);
				for (int e = 0; e < length; e++)
					array.SetValue (ToPropertyType (type.GetElementType (), ReadInteger (data, ref pos, 1, field)), e);
				return array;
			case Coding.Struct:
				return Read (type, data, ref pos);
			case Coding.ReservedBytes:
				ReadInteger (data, ref pos, field.Type.Length, field);
				// The reserved bytes are length-checked and skipped. The property gets zeros
				// whatever the bytes held.
				return new byte[field.Type.Length];
			case Coding.DateTime01012001:
				return Date (ReadInteger (data, ref pos, 4, field));
			case Coding.NullableDateTime01012001:
				bool isSet = ReadInteger (data, ref pos, 1, field) != 0;
				// The seconds are read even when the flag is 0, so the field always consumes five
				// bytes.
				ulong seconds = ReadInteger (data, ref pos, 4, field);
				return isSet ? Date (seconds) : (DateTime?)null;
			default:
				throw new NotSupportedException ("Coding " + field.Type.Coding);
			}
		}
	}
}
