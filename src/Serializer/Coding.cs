/// <summary>
/// Coding enum, one byte long.
/// It defines how a variable is serialized
/// </summary>
namespace Serializer
{
    /// <summary>
    /// Member order fixes every implicit value, so a new coding goes at the end and none are
    /// reordered or removed.
    /// </summary>
    public enum Coding
    {
        ReservedBytes = 0, // if you add a new field always give it a new enum value, do not swap them even when they are obsolete. Different versions of sw must be compatible.

        BooleanByte, // Boolean

        Byte, // 8 bit, Used for enums, negative and positive
        Integer2, // 16 bit, WARNING: always use a bool flag if you can expect value 0 in the code
        Integer3, // 24 bit, WARNING: always use a bool flag if you can expect value 0 in the code
        Integer4, // 32 bit
        Integer6, // 48 bit

        Bytes, // Only use with a fixed length fields. For variable length use LengthAndBytes or Length2AndBytes. When using Length1 you lose 1 byte for 255 bytes long arrays and 2 bytes for more than 255 bytes!!

        LengthAndBytes, // maximum of 255 bytes
        Array, // only use this in the begining of a class or struct, do not serialized as part of a class or struct (internal state not defined)

        Struct, // Structs: Strings, or any class like object
        Length2AndBytes, // maximum of 64K-1 bytes

        /// <summary>
        /// Dates are stored relative to 1 January 2001.
        /// </summary>
        DateTime01012001, // default DateTime type
        NullableDateTime01012001, // DateTime? type, bool + 4 bytes

        /// <summary>
        /// The serializer inserts this itself when packing booleans into a bit group.
        /// </summary>
        BooleanBit, // only use in bit group encoding, do not use this. It will be added automatically by the serializer.
        /// <summary>
        /// Bits1 through Bits7 follow in order, so Bits5 sits four values after Bits1.
        /// </summary>
        Bits1,
        Bits2,
        Bits3,
        Bits4,
        Bits5,
        Bits6,
        Bits7,

        Dictionary // dictionary of keys and values. <key,value>[]
    }
}
