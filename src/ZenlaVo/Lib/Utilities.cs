/*
 * Gathers static helpers for the viewer libraries: finding the install and log folders, formatting
 * durations, turning a CRC-32 of a UDID into a serial number and its ten-character letter and
 * digit code, reading big-endian fields and timestamps, regrouping bytes into n-bit values, MD5
 * digests, hex parsing and dumps, proxy-aware HTTP requests, and DES encryption with Base64
 * wrappers. Most methods stand alone. The serial code works only because DecodeSerialToHuman and
 * DecodeSerialFromHuman share the same two character tables and the same 17000000 offset. Shared
 * static state is limited to the cached number format, one CRC-32 instance and the proxy captured
 * by GetProxy. The [Test] methods check ZenlavoInt2Int and BitSplit through UnitTestEngine.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using TempReportCore;
using TempReportCore.UnitTests;
using Crc32 = Force.Crc32.Crc32Algorithm;

namespace ZenlaVo.Lib
{
    /// <summary>
    /// Common utilities which are using inside different helper libraries
    /// </summary>
    public static partial class Utilities
    {
        /// <summary>
        /// Determines path to the viewer installation folder.
        /// Reads the installation path from the registry, falls back to the default folder.
        /// </summary>
        /// <returns></returns>
        public static string getViewerPath()
        {
            // Fallback used when the registry key or its InstallPath value is absent. It already
            // ends in a backslash, like the value built from the registry below.
            String defExe = @"C:\T-TECW\";
            String exe = defExe;

            // An empty machine name makes this open the local machine's HKEY_LOCAL_MACHINE.
            Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, "");
            if (hklm != null)
            {
                Microsoft.Win32.RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Temperature Technology\T-TECW");
                if (key != null)
                {
                    Object exeValue = key.GetValue("InstallPath");  //This reads value
                    // The cast throws InvalidCastException if InstallPath holds a non-string
                    // value. A missing value gives null, which falls back to the default.
                    exe = (String)exeValue;
                    if (exe == null)
                    {
                        exe = defExe;
                    }
                    else
                    {
                        // Gives registry paths the same trailing separator as the default, so
                        // callers always receive a folder-terminated path.
                        exe += @"\";
                    }
                }
            }
            return exe;
        }

        /// <summary>
        /// Returns folder for download of logs.
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public static string getLogsPath(UInt32 serial)
        {
            // Produces the viewer path, then Logs, then the serial in decimal; for example, serial
            // 17000001 under the default gives C:\T-TECW\Logs\17000001. Nothing is created on disk
            // here.
            return Path.Combine(Path.Combine(Utilities.getViewerPath(), "Logs"), serial.ToString());
        }
        
        /// <summary>
        /// universal decimal separator
        /// when reading and writing xml - we shoul use this convention
        /// </summary>
        /// <returns></returns>
        static NumberFormatInfo _numberFormat = null;

        /// <summary>
        /// Built on the first call and cached in _numberFormat, so every caller shares one
        /// instance. Cloning is needed because InvariantCulture's NumberFormatInfo is read-only and
        /// setting a property on it would throw, while the clone is writable.
        /// </summary>
        public static NumberFormatInfo getNumberInfo()
        {
            if (_numberFormat == null)
            {
                _numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                _numberFormat.NumberDecimalSeparator = ".";
            }
            return _numberFormat;
        }

        /// <summary>
        /// Picks hours if they divide the input exactly, then minutes, otherwise seconds. For
        /// example, 7200 gives (2, "hrs"), 120 gives (2, "min") and 90 gives (90, "sec"). Zero and
        /// negative inputs fail both size checks and come back in seconds.
        /// </summary>
        public static KeyValuePair<int, string> TranslateSeconds(int amountOfSeconds)
        {
            if (amountOfSeconds >= 60 * 60 && amountOfSeconds % (60 * 60) == 0)
            {
                return new KeyValuePair<int, string>(amountOfSeconds / (60 * 60), "hrs");
            }
            else if (amountOfSeconds >= 60 && amountOfSeconds % 60 == 0)
            {
                return new KeyValuePair<int, string>(amountOfSeconds / 60, "min");
            }
            return new KeyValuePair<int, string>(amountOfSeconds, "sec");
        }

        /// <summary>
        /// Same choice as TranslateSeconds but with one-letter suffixes. For example, 3600 gives
        /// (1, "h"), and 5400 is not a whole number of hours, so it gives (90, "m").
        /// </summary>
        public static KeyValuePair<int, string> TranslateSecondsMin(int amountOfSeconds)
        {
            if (amountOfSeconds >= 60 * 60 && amountOfSeconds % (60 * 60) == 0)
            {
                return new KeyValuePair<int, string>(amountOfSeconds / (60 * 60), "h");
            }
            else if (amountOfSeconds >= 60 && amountOfSeconds % 60 == 0)
            {
                return new KeyValuePair<int, string>(amountOfSeconds / 60, "m");
            }
            return new KeyValuePair<int, string>(amountOfSeconds, "s");
        }        


        /// <summary>
        /// One CRC-32 instance shared by every PICUDID2SerialNumber call.
        /// </summary>
        static Crc32 crc32 = new Crc32();

        /// <summary>
        /// Hashes the whole array and discards the numeric serial. A null array throws when
        /// UDID.Length is read.
        /// </summary>
        public static string PICUDID2SerialNumber(byte[] UDID)
        {
            UInt32 serial;
            return PICUDID2SerialNumber(UDID, 0, UDID.Length, out serial);
        }

        /// <summary>
        /// 22 letters used for the two outer character pairs of the human code. A letter's index is
        /// its digit value, so editing or reordering this string changes every encoded serial.
        /// </summary>
        private const string PICUDID2SerialNumber_TableSymbols = "ABCDEFGHJKLMNPQRTUVWXY";
        /// <summary>
        /// Digit table for the four middle characters; a digit's index equals its value.
        /// </summary>
        private const string PICUDID2SerialNumber_TableDigits = "0123456789";

        /// <summary>
        /// Reverses DecodeSerialToHuman. Input without a dash is parsed as a plain decimal UInt32.
        /// Otherwise the code needs the layout XX-DDDD-XX, at least ten characters long, where
        /// index 0 is the least significant character and index 9 the most significant. Characters
        /// are therefore read from 9 down to 0 in radices 22, 22, 10, 10, 10, 10, 22, 22, skipping
        /// the dashes at 2 and 7. For example, "BA-0000-AA" gives 1 + 17000000 = 17000001.
        /// </summary>
        public static UInt32 DecodeSerialFromHuman(string human)
        {
            UInt32 computer = 0;

            if (!human.Contains("-"))
            {
                return UInt32.Parse(human);
            }

            uint symbols = (UInt32)PICUDID2SerialNumber_TableSymbols.Length;
            uint digits = (UInt32)PICUDID2SerialNumber_TableDigits.Length;

            computer *= symbols;
            computer += (UInt32)PICUDID2SerialNumber_TableSymbols.IndexOf(human[9]);
            computer *= symbols;
            computer += (UInt32)PICUDID2SerialNumber_TableSymbols.IndexOf(human[8]);

            computer *= digits;
            computer += (UInt32)PICUDID2SerialNumber_TableDigits.IndexOf(human[6]);
            computer *= digits;
            computer += (UInt32)PICUDID2SerialNumber_TableDigits.IndexOf(human[5]);
            computer *= digits;
            computer += (UInt32)PICUDID2SerialNumber_TableDigits.IndexOf(human[4]);
            computer *= digits;
            computer += (UInt32)PICUDID2SerialNumber_TableDigits.IndexOf(human[3]);

            computer *= symbols;
            computer += (UInt32)PICUDID2SerialNumber_TableSymbols.IndexOf(human[1]);
            computer *= symbols;
            computer += (UInt32)PICUDID2SerialNumber_TableSymbols.IndexOf(human[0]);

            // Added last so the result lines up with DecodeSerialToHuman, which subtracts the same
            // constant before encoding.
            computer += 17000000;
            
            return computer;

        }

        /// <summary>
        /// Values up to and including 17000000 are returned in decimal. Larger values have 17000000
        /// subtracted and are written least significant digit first: two letters, a dash, four
        /// digits, a dash, two letters. For example, 17000001 leaves 1, which picks 'B', and every
        /// later digit is zero, giving "BA-0000-AA".
        /// </summary>
        public static string DecodeSerialToHuman(UInt32 computer)
        {
            UInt32 value = computer;
            if (value <= 17000000)
            {
                return computer.ToString();
            }

            value -= 17000000;
            var symbols = (UInt32)PICUDID2SerialNumber_TableSymbols.Length;
            var digits = (UInt32)PICUDID2SerialNumber_TableDigits.Length;
            StringBuilder human = new StringBuilder();
            human.Append(PICUDID2SerialNumber_TableSymbols[(int)(value % symbols)]);
            value /= symbols;
            human.Append(PICUDID2SerialNumber_TableSymbols[(int)(value % symbols)]);
            value /= symbols;

            human.Append('-');
            human.Append(PICUDID2SerialNumber_TableDigits[(int)(value % digits)]);
            value /= digits;
            human.Append(PICUDID2SerialNumber_TableDigits[(int)(value % digits)]);
            value /= digits;
            human.Append(PICUDID2SerialNumber_TableDigits[(int)(value % digits)]);
            value /= digits;
            human.Append(PICUDID2SerialNumber_TableDigits[(int)(value % digits)]);
            value /= digits;

            human.Append('-');
            // Whatever remains of value after the last division is not written, so only the part
            // below 22*22*10000*22*22 = 2342560000 appears in the code.
            human.Append(PICUDID2SerialNumber_TableSymbols[(int)(value % symbols)]);
            value /= symbols;
            human.Append(PICUDID2SerialNumber_TableSymbols[(int)(value % symbols)]);
            value /= symbols;
            
            return human.ToString();
        }


        /// <summary>
        /// Takes the CRC-32 of UDID from offset for length bytes and reads the four digest bytes as
        /// an integer with byte 0 lowest. It reduces that modulo 2342560000, which equals
        /// 22*22*10000*22*22, the count of codes DecodeSerialToHuman can spell, then adds 17000000.
        /// rawserial therefore lies between 17000000 and 2359559999. A remainder of zero gives
        /// 17000000, which DecodeSerialToHuman returns as plain decimal.
        /// </summary>
        public static string PICUDID2SerialNumber(byte[] UDID, int offset, int length, out UInt32 rawserial)
        {
            
            byte[] serialdigest = crc32.ComputeHash(UDID, offset, length);

            uint serial = serialdigest[0];
            serial += ((UInt32)serialdigest[1]) << 8;
            serial += ((UInt32)serialdigest[2]) << 16;
            serial += ((UInt32)serialdigest[3]) << 24;
            serial = serial % 2342560000;
            serial += (17000000);            
            
            rawserial = serial;
            return DecodeSerialToHuman(serial);
        }



        /// <summary>
        /// Epoch for readTimestamp4. It is marked UTC so that ToLocalTime converts it.
        /// </summary>
        static DateTime _epoch2001 = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Big-endian read: bytes 12 34 56 78 at offset give 0x12345678. offset+3 must lie inside
        /// the array.
        /// </summary>
        public static uint readInteger4(byte[] data, int offset)
        {
            return (((uint)(data[offset])) << 24) +
                   (((uint)(data[offset + 1])) << 16) +
                   (((uint)(data[offset + 2])) << 8) +
                   (((uint)(data[offset + 3])));
        }

        public static UInt32 readInteger2(byte[] data, int offset)
        {
            // Big-endian 16-bit read: bytes 01 02 give 258.
            return (((UInt32)(data[offset])) << 8) + (((UInt32)(data[offset + 1])));
        }

        public static DateTime readTimestamp4(byte[] data, int offset)
        {
            // Whole seconds after _epoch2001 in UTC, converted to the machine's local time zone. A
            // raw value of 3600 is one hour after the epoch.
            uint tm = readInteger4(data, offset);
            return _epoch2001.AddSeconds(tm).ToLocalTime();
        }

        /// <summary>
        /// conversion from THERM signed value that has 1 bit of sign to int
        /// </summary>
        /// <param name="bits"></param>
        /// <param name="zenlavoInt"></param>
        /// <returns></returns>
        public static int ZenlavoInt2Int(int bits, int zenlavoInt)
        {
            // The top bit of the bits-wide field is a flag and the rest is a magnitude. A set flag
            // keeps the magnitude positive and a clear flag negates it. With bits 8, 255 has flag
            // 1 and magnitude 127, giving 127; 127 has flag 0, giving -127; 128 gives 0. Bits
            // above the field are not masked, so the input must fit in bits bits.
            int sign = zenlavoInt >> (bits - 1) & 1;
            int value = zenlavoInt - (sign << (bits - 1));
            if (sign != 1)
                value *= -1;
            return value;
        }

        /// <summary>
        /// Covers both flag states and the zero-magnitude case for fields of 2, 3 and 8 bits.
        /// </summary>
        [Test]
        public static void ZenlavoInt2IntTest()
        {
            UnitTestEngine.AssertEquals(1, ZenlavoInt2Int(2, (3)));
            UnitTestEngine.AssertEquals(-1, ZenlavoInt2Int(2, (1)));
            UnitTestEngine.AssertEquals(0, ZenlavoInt2Int(2, (2)));
            UnitTestEngine.AssertEquals(3, ZenlavoInt2Int(3, (7)));
            UnitTestEngine.AssertEquals(-3, ZenlavoInt2Int(3, (3)));
            UnitTestEngine.AssertEquals(-127, ZenlavoInt2Int(8, (127)));
            UnitTestEngine.AssertEquals(0, ZenlavoInt2Int(8, (128)));
            UnitTestEngine.AssertEquals(127, ZenlavoInt2Int(8, (255)));
        }

        /// <summary>
        /// Feeds 64 bits each time. The last partial group is padded, so counts are ceil(64/n): 22
        /// for n=3, 13 for n=5 and 11 for n=6.
        /// </summary>
        [Test]
        public static void BitSplitTest2()
        {
            UnitTestEngine.AssertEquals(
                64,
                BitSplit(1, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
            UnitTestEngine.AssertEquals(
                32,
                BitSplit(2, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
            UnitTestEngine.AssertEquals(
                22,
                BitSplit(3, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
            UnitTestEngine.AssertEquals(
                16,
                BitSplit(4, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
            UnitTestEngine.AssertEquals(
                13,
                BitSplit(5, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
            UnitTestEngine.AssertEquals(
                11,
                BitSplit(6, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
            UnitTestEngine.AssertEquals(
                10,
                BitSplit(7, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
            UnitTestEngine.AssertEquals(
                8,
                BitSplit(8, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }).Count);
        }


        /// <summary>
        /// Each case feeds exactly 8*n bits, so BitSplit must return eight groups with no padding,
        /// all zero.
        /// </summary>
        [Test]
        public static void BitSplitTest3()
        {
            UnitTestEngine.AssertEquals(
                new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 },
                BitSplit(2, new List<byte> { 0, 0 }));
            UnitTestEngine.AssertEquals(
                new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 },
                BitSplit(3, new List<byte> { 0, 0, 0 }));
            UnitTestEngine.AssertEquals(
                new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 },
                BitSplit(4, new List<byte> { 0, 0, 0, 0 }));
            UnitTestEngine.AssertEquals(
                new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 },
                BitSplit(5, new List<byte> { 0, 0, 0, 0, 0 }));
            UnitTestEngine.AssertEquals(
                new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 },
                BitSplit(6, new List<byte> { 0, 0, 0, 0, 0, 0 }));
            UnitTestEngine.AssertEquals(
                new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 },
                BitSplit(7, new List<byte> { 0, 0, 0, 0, 0, 0, 0 }));
            UnitTestEngine.AssertEquals(
                new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 },
                BitSplit(8, new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 }));
        }


        /// <summary>
        /// The trailing comments give each input in binary. Reading them n bits at a time from the
        /// left yields the expected lists; for example, n=2 over 00010010 00110100 gives
        /// 0,1,0,2,0,3,1,0.
        /// </summary>
        [Test]
        public static void BitSplitTest4()
        {

            UnitTestEngine.AssertEquals(//  00010010 00110100
                new List<int> { 0, 1, 0, 2, 0, 3, 1, 0 },
                BitSplit(2, new List<byte> { 0x12, 0x34 }));

            UnitTestEngine.AssertEquals(//  01000101 00000000 00110111
                new List<int> { 2, 1, 2, 0, 0, 0, 6, 7 },
                BitSplit(3, new List<byte> { 0x45, 0x00, 0x37 }));

            UnitTestEngine.AssertEquals(//  10000110 10100100 00000000 00101100
                new List<int> { 8, 6, 10, 4, 0, 0, 2, 12 },
                BitSplit(4, new List<byte> { 0x86, 0xa4, 0x00, 0x2c }));

            UnitTestEngine.AssertEquals(//  00100011 01100110 10111100 10011111 10111000
                new List<int> { 4, 13, 19, 11, 25, 7, 29, 24 },
                BitSplit(5, new List<byte> { 0x23, 0x66, 0xbc, 0x9f, 0xb8 }));

            UnitTestEngine.AssertEquals(//  10000111 00000100 00010000 11111111 00000000 00100100
                new List<int> { 33, 48, 16, 16, 63, 48, 0, 36 },
                BitSplit(6, new List<byte> { 0x87, 0x04, 0x10, 0xff, 0, 0x24 }));

            UnitTestEngine.AssertEquals(//  01000011 00110100 11001100 10010000 00100100 00000000 00010010
                new List<int> { 33, 77, 25, 73, 1, 16, 0, 18 },
                BitSplit(7, new List<byte> { 0x43, 0x34, 0xcc, 0x90, 0x24, 0x00, 0x12 }));

            UnitTestEngine.AssertEquals(//  00100100 01110101 10100000 10110101 11111010 01100100 10011000 01000110
                new List<int> { 36, 117, 160, 181, 250, 100, 152, 70 },
                BitSplit(8, new List<byte> { 0x24, 0x75, 0xa0, 0xb5, 0xfa, 0x64, 0x98, 0x46 }));
        }

        /// <summary>
        /// returns MD5 32 bit hash of input string encoded with ASCII
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static uint CalculateMD5HashUInt(string input)
        {
            // Encoding.ASCII replaces each non-ASCII character with '?', so strings that differ
            // only in such characters give the same value.
            return CalculateMD5HashUInt(Encoding.ASCII.GetBytes(input));
        }

        public static uint CalculateMD5HashUInt(byte[] inputBytes)
        {
            // step 1, calculate MD5 hash from input
            var md5 = MD5.Create();
            // Only the first four of the sixteen MD5 bytes are kept, combined with byte 0 lowest,
            // so digest bytes 01 02 03 04 give 0x04030201.
            byte[] hash = md5.ComputeHash(inputBytes);
            uint retVal = 0;
            if (hash.Length > 0)
                retVal = hash[0];
            if (hash.Length > 1)
                retVal += (((uint)(hash[1])) << 8);
            if (hash.Length > 2)
                retVal += (((uint)(hash[2])) << 16);
            if (hash.Length > 3)
                retVal += (((uint)(hash[3])) << 24);
            return retVal;
        }

        /// <summary>
        /// Add line suplies MD% hash
        /// </summary>
        /// <param name="inputBytes"></param>
        /// <returns></returns>
        public static string CalculateMD5Hash(byte[] inputBytes)
        {
            // step 1, calculate MD5 hash from input
            var md5 = MD5.Create();
            // Each byte becomes two upper-case hex digits, giving a 32-character string.
            byte[] hash = md5.ComputeHash(inputBytes);
            // step 2, convert byte array to hex string
            var sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Quick hash calculator: 
        /// for each line calls UTF8, writes to buffer and calculates MD5.
        /// returns MD5 as string in format "3E25960A79DBC69B674CD4EC67A72C62"
        /// </summary>
        /// <param name="inputLines"></param>
        /// <returns></returns>
        public static string CalculateMD5Hash(List<string> inputLines)
        {
            // Lines are joined with no separator, so {"ab","c"} and {"a","bc"} give the same hash.
            // Encrypt(key, List<string>) instead appends a newline after each line.
            using (MemoryStream buffer = new MemoryStream())
            {
                foreach (var line in inputLines)
                {
                    byte[] bytesForLine = Encoding.UTF8.GetBytes(line);
                    buffer.Write(bytesForLine, 0, bytesForLine.Length);
                }
                // The rewind is required because ComputeHash(Stream) reads from the current
                // position, which is at the end after the writes. Without it, the result would be
                // the digest of empty input.
                buffer.Seek(0, SeekOrigin.Begin);
                // step 1, calculate MD5 hash from input
                var md5 = MD5.Create();
                byte[] hash = md5.ComputeHash(buffer);
                // step 2, convert byte array to hex string
                var sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }; 
        }


        /// <summary>
        /// Take MD% hash of inpyt string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            var md5 = MD5.Create();
            // ASCII is used here while the list overload uses UTF-8, so the two give different
            // hashes for text with non-ASCII characters.
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            // step 2, convert byte array to hex string
            var sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

#region bitsplit

        /// <summary>
        /// Treats the bytes as one big-endian number and pops ceil(8*count/n) base-2^n digits from
        /// the low end, then reverses them. Here a short group ends up at the front, whereas
        /// BitSplit pads the last group. For example, with n=3 and the single byte 0xFF this gives
        /// 3, 7, 7, while BitSplit gives 7, 7, 6.
        /// </summary>
        public static List<int> BitSplit_Old(int n, List<byte> data)
        {
            BigNumber bigBuffer = new BigNumber();
            foreach (var b in data)
            {
                // Base 256 makes each byte one digit, so after the loop the first byte is the most
                // significant.
                bigBuffer.pushBit(b, 256);
            }
            // Rounds up: 2 bytes with n=3 need ceil(16/3) = 6 pops.
            int bits = (int)Math.Ceiling(data.Count * 8.0f / n);
            var result = new List<int>();
            int val = (int)Math.Pow(2, n);
            for (int i = 0; i < bits; ++i)
            {
                result.Add(bigBuffer.popBit(val));
            }
            // Pops come out least significant first; reversing puts the most significant group
            // first.
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Reads bits most significant first across the bytes and emits a group every n bits, so a
        /// group may straddle two bytes. A final partial group is filled with zero bits on the
        /// right. n must be positive, and values above 16 are rejected. An empty list gives an
        /// empty result.
        /// </summary>
        public static List<int> BitSplit(int n, List<byte> data)
        {
            if (n > 16)
                throw new Exception("Not supported!");

            List<int> result = new List<int>();

            int resultcount = 0;
            ulong cache = 0;  
            for (int i = 0; i < data.Count; i++)
            {
                int val = data[i];
                for (int b = 0; b < 8; b++)
                {
                    // The current top bit of val goes into the low bit of cache. Because cache is
                    // shifted only after the emit check, it holds exactly the n collected bits
                    // when a group is added.
                    if ((val & 0x80) == 0x80)
                        cache |= 1;
                    resultcount++;
                    if (resultcount == n)
                    {
                        result.Add((int) cache);
                        cache = 0;
                        resultcount = 0;
                    }
                    // After a reset, cache is 0 and shifting keeps it 0, so the next group starts
                    // clean.
                    val <<= 1;
                    cache <<= 1;
                }
            }

            // Pads the last group, with each pass counting one more zero bit until n is reached.
            // For example, n=3 with 0xFF leaves the bits 11 pending, already shifted to 110, so
            // one pass adds 6.
            while (resultcount != 0)
            {
                resultcount++;
                if (resultcount == n)
                {
                    result.Add((int)cache);
                    cache = 0;
                    resultcount = 0;
                }
                cache <<= 1;
            }

            return result;
        }

#endregion
       
        /// <summary>
        ///  converts UID string format (hex digits) to a byte array
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(String hex)
        {
            // Null passes through as null and an odd digit count throws. Each pair is high nibble
            // then low nibble, so "0A1b" gives {0x0A, 0x1B}, and an empty string gives an empty
            // array.
            if (hex == null)
                return null;
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }
        
        /// <summary>
        ///  value of a hex digit, upper and lower case letters
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static int GetHexVal(char hex)
        {
            int val = (int)hex;
            // Works from character codes. Below 58 ('0' to '9') it subtracts 48; below 97 (upper
            // case) it subtracts 55, so 'A' is 10; otherwise it subtracts 87, so 'a' is 10. No
            // character is rejected, and any other character goes through the same arithmetic.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        public static string HexDump(byte[] bytes)
        {
            // Sixteen bytes per line.
            return HexDump(bytes, 16);
        }

        /// <summary>
        /// Writes one line per bytesPerLine bytes: an 8-digit hex offset, the bytes as hex pairs
        /// with an extra space after every eighth, and a character column. With 16 per line the hex
        /// column starts at 11 and the character column at 11 + 48 + 1 + 2 = 62, so a line is 78
        /// characters plus the newline. Null gives "&lt;null&gt;" and an empty array gives an empty
        /// string.
        /// </summary>
        public static string HexDump(byte[] bytes, int bytesPerLine)
        {
            if (bytes == null) return "<null>";
            int bytesLength = bytes.Length;

            char[] HexChars = "0123456789ABCDEF".ToCharArray();

            int firstHexColumn =
                  8                   // 8 characters for the address
                + 3;                  // 3 spaces

            int firstCharColumn = firstHexColumn
                + bytesPerLine * 3       // - 2 digit for the hexadecimal value and 1 space
                + (bytesPerLine - 1) / 8 // - 1 extra space every 8 characters from the 9th
                + 2;                  // 2 spaces 

            int lineLength = firstCharColumn
                + bytesPerLine           // - characters to show the ascii value
                + Environment.NewLine.Length; // Carriage return and line feed (should normally be 2)

            // One line buffer, prefilled with spaces and ending in the newline, is reused for
            // every row. Only the offset, hex and character positions are overwritten, so the
            // fixed gaps stay blank.
            char[] line = (new String(' ', lineLength - 2) + Environment.NewLine).ToCharArray();
            int expectedLines = (bytesLength + bytesPerLine - 1) / bytesPerLine;
            StringBuilder result = new StringBuilder(expectedLines * lineLength);

            for (int i = 0; i < bytesLength; i += bytesPerLine)
            {
                // Eight hex digits of the byte offset i, most significant nibble first; offset 32
                // prints as 00000020.
                line[0] = HexChars[(i >> 28) & 0xF];
                line[1] = HexChars[(i >> 24) & 0xF];
                line[2] = HexChars[(i >> 20) & 0xF];
                line[3] = HexChars[(i >> 16) & 0xF];
                line[4] = HexChars[(i >> 12) & 0xF];
                line[5] = HexChars[(i >> 8) & 0xF];
                line[6] = HexChars[(i >> 4) & 0xF];
                line[7] = HexChars[(i >> 0) & 0xF];

                int hexColumn = firstHexColumn;
                int charColumn = firstCharColumn;

                for (int j = 0; j < bytesPerLine; j++)
                {
                    if (j > 0 && (j & 7) == 0) hexColumn++;
                    // Slots past the end of the data are blanked. Because the buffer is reused,
                    // the last short row would otherwise repeat bytes from the row before.
                    if (i + j >= bytesLength)
                    {
                        line[hexColumn] = ' ';
                        line[hexColumn + 1] = ' ';
                        line[charColumn] = ' ';
                    }
                    else
                    {
                        byte b = bytes[i + j];
                        line[hexColumn] = HexChars[(b >> 4) & 0xF];
                        line[hexColumn + 1] = HexChars[b & 0xF];
                        // Bytes below 32 show as '.', and every other byte is cast straight to a
                        // char, so 0x41 shows 'A' and bytes from 0x80 map to the Unicode code
                        // point of the same value.
                        line[charColumn] = (b < 32 ? '.' : (char)b);
                    }
                    hexColumn += 3;
                    charColumn++;
                }
                result.Append(line);
            }
            return result.ToString();
        }

        /// <summary>
        /// Builds the proxy in a fixed order. It starts from WebRequest.DefaultWebProxy as captured
        /// on the first call, replaces it with host and port when a custom proxy is enabled, and
        /// attaches credentials to whichever proxy was chosen. Last, it returns null when IsNoProxy
        /// is set, which overrides both earlier steps.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            if (!isOldProxySet)
            {
                // Captured once. Later calls reuse this object even if WebRequest.DefaultWebProxy
                // is changed afterwards.
                oldProxy = WebRequest.DefaultWebProxy;
                isOldProxySet = true;
            }
            IWebProxy proxy = oldProxy;
            if (Settings.IsUseCustomProxy)
            {
                // int.Parse throws FormatException or OverflowException if ProxyPort is not a
                // valid Int32.
                proxy = new WebProxy(Settings.ProxyHost, int.Parse(Settings.ProxyPort));
            }
            if (Settings.IsUseCustomProxyCredentials)
            {
                // Without a custom proxy this sets Credentials on the captured default proxy
                // object itself, so every later call that returns it sees the change.
                proxy.Credentials = new NetworkCredential(Settings.ProxyUserName, Settings.ProxyPassword);
            }

            if (Settings.IsNoProxy)
            {
                proxy = null;
            }

            return proxy;
        }
        /// <summary>
        /// A separate flag, rather than a null check on oldProxy, marks the capture, because the
        /// captured default may itself be null.
        /// </summary>
        static bool isOldProxySet = false;
        static IWebProxy oldProxy = null;

        public static HttpWebRequest CreateNetworkRequest(string url)
        {
            // A null proxy from GetProxy makes the request connect directly.
            HttpWebRequest networkRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            networkRequest.Proxy = GetProxy();
            return networkRequest;
        }

        /// <summary>
        /// Splits the total greedily into years of 365 days, months of 30.5 days, weeks, days,
        /// hours, minutes and seconds. Each non-zero part is listed, with an s added for counts
        /// above 1. The result starts with a space: 90061 gives " 1 day 1 hour 1 minute 1 second",
        /// 1209600 gives " 2 weeks", and zero or negative input gives an empty string.
        /// </summary>
        public static string secondsToString(long totalSeconds)
        {
            //60 * 60 * 24 * 365 = 31 536 000 seconds in year
            long year = totalSeconds / 31536000;
            totalSeconds -= year * 31536000;
            //60 * 60 * 24 * 30.5 = 2 635 200 seconds in month
            long month = totalSeconds / 2635200;
            totalSeconds -= month * 2635200;
            //60 * 60 * 24 * 7 = 604 800 seconds in week
            long week = totalSeconds / 604800;
            totalSeconds -= week * 604800;
            //60 * 60 * 24 = 86 400 seconds in day
            long day = totalSeconds / 86400;
            totalSeconds -= day * 86400;
            //60 * 60 = 3 600 seconds in hour
            long hour = totalSeconds / 3600;
            totalSeconds -= hour * 3600;
            //60 seconds in minute
            long min = totalSeconds / 60;
            totalSeconds -= min * 60;
            long sec = totalSeconds;
            string result = "";
            if (year > 0)
            {
                result = result + " " + year + " year";
            }
            // A count above 1 was also above 0, so the plural s always follows a count that was
            // just written.
            if (year > 1)
            {
                result = result + "s";
            }
            if (month > 0)
            {
                result = result + " " + month + " month";
            }
            if (month > 1)
            {
                result = result + "s";
            }
            if (week > 0)
            {
                result = result + " " + week + " week";
            }
            if (week > 1)
            {
                result = result + "s";
            }
            if (day > 0)
            {
                result = result + " " + day + " day";
            }
            if (day > 1)
            {
                result = result + "s";
            }
            if (hour > 0)
            {
                result = result + " " + hour + " hour";
            }
            if (hour > 1)
            {
                result = result + "s";
            }
            if (min > 0)
            {
                result = result + " " + min + " minute";
            }
            if (min > 1)
            {
                result = result + "s";
            }
            if (sec > 0)
            {
                result = result + " " + sec + " second";
            }
            if (sec > 1)
            {
                result = result + "s";
            }
            return result;
        }

        /// <summary>
        /// Reference equality first covers two nulls and the same array; after that, a single null
        /// means unequal. Elements are compared pairwise with EqualityComparer&lt;T&gt;.Default, so
        /// T's own Equals decides and two null elements match.
        /// </summary>
        public static bool isEquals<T>(T[] a1, T[] a2)
        {
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null)
                return false;
            
            if (a1.Length != a2.Length)
                return false;

            EqualityComparer<T> defComparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a1.Length; i++)
            {
                if (!defComparer.Equals(a1[i], a2[i]))
                    return false;
            }
            return true;
        }

        public static bool isEquals(double double1, double double2)
        {
            // The tolerance is 0.01% of the magnitude of double1 alone. For 10000 and 10001
            // epsilon is 1 and the difference is 1, so they count as equal. When double1 is 0 the
            // tolerance is 0 and only an exact zero matches. NaN on either side gives false.
            double epsilon = Math.Abs(double1 * 0.0001d);
            if (Math.Abs(double1 - double2) <= epsilon)
            {
                return true; // Values are "close"
            }
            else
            {
                return false; // Values are "different"
            }
        }      

        /// <summary>
        /// Returns the time in the largest unit (years, weeks, days, hours, minutes) whose truncated part
        /// is less than amountOfLostPercents of the whole time, otherwise in seconds.
        /// </summary>
        /// <param name="timeInSeconds"></param>
        /// <param name="amountOfLostPercents">max amount of lost percents of time.</param>
        /// <returns></returns>
        public static String getTruncatedTime(int timeInSeconds, float amountOfLostPercents)
        {
            // Tries years of 365 days, then weeks, days, hours and minutes. For each, it truncates
            // the count, computes the percentage of the input that is lost, and returns the first
            // unit whose loss is strictly below amountOfLostPercents. For example, with 90000
            // seconds and 10, years and weeks are 0 and lose 100%, while days are 1 and lose
            // 3600/90000 = 4%, giving "1 day". A zero input makes every loss NaN, so "0 seconds"
            // is returned, and a threshold above 100 accepts "0 years".
            int years = (int)Math.Truncate((double)(timeInSeconds / (60 * 60 * 24 * 365.00)));
            if ((((timeInSeconds - years * (60 * 60 * 24 * 365f)) / timeInSeconds) * 100) < amountOfLostPercents)
            {
                if (years == 1)
                    return "1 year";
                return years + " years";
            }
            int weeks = (int)Math.Truncate((double)(timeInSeconds / (60 * 60 * 24 * 7.0000)));
            if ((((timeInSeconds - weeks * (60 * 60 * 24 * 7f)) / timeInSeconds) * 100) < amountOfLostPercents)
            {
                if (weeks == 1)
                    return "1 week";
                return weeks + " weeks";
            }
            int days = (int)Math.Truncate((double)(timeInSeconds / (60 * 60 * 24.00)));
            if ((((timeInSeconds - days * (60 * 60 * 24f)) / timeInSeconds) * 100) < amountOfLostPercents)
            {
                if (days == 1)
                    return "1 day";
                return days + " days";
            }
            int hours = (int)Math.Truncate((double)(timeInSeconds / (60 * 60.00)));
            if ((((timeInSeconds - hours * (60 * 60f)) / timeInSeconds) * 100) < amountOfLostPercents)
            {
                if (hours == 1)
                    return "1 hour";
                return hours + " hours";
            }
            int minutes = (int)Math.Truncate((double)(timeInSeconds / 60.00));
            if ((((timeInSeconds - minutes * 60f) / timeInSeconds) * 100) < amountOfLostPercents)
            {
                if (minutes == 1)
                    return "1 minute";
                return minutes + " minutes";
            }
            if (timeInSeconds == 1)
                return "1 second";
            
            return timeInSeconds + " seconds";
        }


        /// <summary>
        /// Check the intersection of 2 line segments [t(k), t(k+1)] € [x1 , x2]
        /// </summary>
        /// <param name="x11"></param>
        /// <param name="x12"></param>
        /// <param name="x21"></param>
        /// <param name="x22"></param>
        /// <returns></returns>
        public static bool isIntersected(int x11, int x12, int x21, int x22)
        {
            // Tests closed-interval overlap of [x11, x12] and [x21, x22], each given low end
            // first. It is true when either segment has an endpoint inside the other. Touching
            // ends such as [1,3] and [3,5] count as intersecting, while [1,2] and [3,4] do not.
            if ((x11 >= x21) && (x11 <= x22))
            {
                return true;
            }
            if ((x12 >= x21) && (x12 <= x22))
            {
                return true;
            }
            if ((x21 >= x11) && (x21 <= x12))
            {
                return true;
            }
            if ((x22 >= x11) && (x22 <= x12))
            {
                return true;
            }
            return false;
        } 

        public const int ALARM_HIGH = 0x01;
        public const int ALARM_LOW = 0x00;

        /// <summary>
        /// Unix epoch in UTC, shared by the two millisecond converters below.
        /// </summary>
        static readonly DateTime unixStartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static DateTime DateTime(Int64 time)
        {
            // Milliseconds after the Unix epoch, with Kind UTC. 0 gives the epoch itself and
            // 86400000 gives one day later.
            return unixStartTime.AddMilliseconds(time);
        }

        public static Int64 LocalTime(DateTime dateTime)
        {
            // ToUniversalTime treats Local and Unspecified values as local time before
            // subtracting, and the cast drops fractions of a millisecond. DateTime(LocalTime(d))
            // therefore gives back d in UTC to the millisecond.
            return (Int64)dateTime.ToUniversalTime().Subtract(unixStartTime).TotalMilliseconds;
        }


        // Since we're using shared secret cryptography, both sides share a key.  
        // This key is also used as part of the encryption.
        // key must be 8 bytes i.e. encryptionKey must contain 8 symbols.

        public static byte[] Decrypt(byte[] key, byte[] encryptedData)
        {
            // Null in gives null out. Any exception, such as a key whose length is not 8 bytes or
            // a padding error from a wrong key, is caught and also turned into null.
            if (encryptedData == null)
                return null;
            try
            {
                // Create a new DES service provider
                var DES = new DESCryptoServiceProvider();

                // Assign the key & IV                
                DES.Key = key;
                // Key and IV are the same bytes, so the data must have been encrypted with this
                // key in both roles, as Encrypt does.
                DES.IV = key;

                // Create a new Memory Stream for our decrypted data
                using (MemoryStream memStream = new MemoryStream())
                {
                    // Create a new CryptoStream using the constructor.  You must indicate a DES decryptor from
                    // the created service provider.  Also instruct this stream to write data.
                    using (CryptoStream decStream = new CryptoStream(memStream, DES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        // Let's take our encrypted data and write it to the CryptoStream.
                        decStream.Write(encryptedData, 0, encryptedData.Length);
                        // Flush the buffer.  This helps in situations where the streams don't
                        // flush correctly.
                        decStream.Flush();
                        // Close the crypto stream.  This makes sure that the last piece of data
                        // is encrypted properly.
                        decStream.Close();
                        // We're done, now just return the a byte array of the MemoryStream 
                        // which contains a buffer of the decrypted data.   
                        return memStream.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                // A failed decryption and null input both return null, so callers cannot tell them
                // apart.
                return null;
            }

        }

        public static string Decrypt(byte[] key, string encryptedString)
        {
            if (encryptedString == null)
                return null;
            // Malformed Base64 throws FormatException here, outside the catch in the byte
            // overload. Non-null output is read as UTF-8, matching Encrypt(key, string).
            byte[] decryptedData = Decrypt(key, Convert.FromBase64String(encryptedString));
            if (decryptedData == null)
                return null;
            return UTF8Encoding.UTF8.GetString(decryptedData);
        }

        /// <summary>
        /// Encrypts the original data. Creates a cryptographic key specified for the DES cryptographic service provider. 
        /// Encrypts the original data. Uses DESCryptoServiceProvider instance to perform the encryption/decryption.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="plainData"></param>
        /// <returns></returns>
        public static byte[] Encrypt(byte[] key, byte[] plainData)
        {
            // Create a new DES service provider
            var DES = new DESCryptoServiceProvider();

            // Assign the key & IV
            DES.Key = key;
            // Setting Key above to an array whose length is not 8 throws, and this overload does
            // not catch it. With the default padding, output is rounded up to whole 8-byte blocks,
            // so 5 bytes become 8 and 8 bytes become 16.
            DES.IV = key;

            // Create a new Memory Stream for our encrypted data
            using (MemoryStream memStream = new MemoryStream())
            {
                // Create a new CryptoStream using the constructor.  We must indicate 
                // the Encryptor from the created service provider.  Also we instruct 
                // the stream to Write data.

                using (CryptoStream encStream = new CryptoStream(memStream, DES.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // Let's take our plain data and write it to the CryptoStream.
                    encStream.Write(plainData, 0, plainData.Length);
                    // Flush the buffer (again...this is an important step).
                    encStream.FlushFinalBlock();
                    // Close the CryptoStream...this seems to prevent a lot of 
                    // common encrypted stream problems.
                    encStream.Close();
                    // We're done, now just return the a byte array of the 
                    // MemoryStream...which contains a buffer of the encrypted data.   
                    return memStream.ToArray();
                }
            }


        }

        /// <summary>
        /// Each line is written as UTF-8 followed by one 0x0A byte, including the last line, so
        /// {"a","b"} encrypts the bytes 61 0A 62 0A. An empty list still produces one padding
        /// block.
        /// </summary>
        public static byte[] Encrypt(byte[] key, List<string> dataToEncrypt)
        {
            byte[] plainData = null;
            using (MemoryStream buffer = new MemoryStream())
            {
                foreach (var line in dataToEncrypt)
                {
                    byte[] lineBytes = Encoding.UTF8.GetBytes(line);
                    buffer.Write(lineBytes, 0, lineBytes.Length);
                    buffer.WriteByte(0x0A);
                }
                buffer.Seek(0, SeekOrigin.Begin);
                plainData = buffer.ToArray();
            }
            return Encrypt(key, plainData);
        }

        public static string Encrypt(byte[] key, string dataToEncrypt)
        {
            // UTF-8 bytes are encrypted and then Base64-encoded, the reverse of Decrypt(key,
            // string).
            byte[] plainData = Encoding.UTF8.GetBytes(dataToEncrypt);
            return Convert.ToBase64String(Encrypt(key, plainData));
        }

        /// <summary>
        /// Extracs 3 bytes from log data
        /// </summary>
        /// <param name="logData"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static int extractInt3(Byte[] logData, int offset)
        {
            // Unsigned big-endian 24-bit read: bytes 01 02 03 give 65536 + 512 + 3 = 66051. The
            // result stays below 2^24, so it is never negative.
            int v = 0;
            v += logData[offset + 0] * (256 * 256);
            v += logData[offset + 1] * (256);
            v += logData[offset + 2];
            return v;
        }

        /// Delegate to anonymous method with double result
        public delegate double AnonymousDelegate();

        /// Calls the delegete and gets its value.
        public static double GetDelegateDoubleResult(AnonymousDelegate function)
        {
            // Runs the delegate synchronously. A null delegate throws NullReferenceException, and
            // any exception it raises propagates to the caller.
            return function();
        }

        /// Void delegate to an anonymous method 
        public delegate void Action();

    }
}
