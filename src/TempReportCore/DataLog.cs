/*
 * Parses a node's raw log pages into per-sensor measurement series, each with its interval, data
 * format and start time, and can write any one series out as a DTA file. The constructor pulls
 * framed records from getMessages, which walks the pages and splits them into special messages
 * (escaped, zero-terminated) and data records (fixed-length by header). Special messages set
 * location, comments, last-measurement times and the interval, format and timestamp tables through
 * the set methods. Data records append values through addValue, so timestamp back-calculation in
 * processSensorTimeStamp depends on how many values were appended before it.
 * GetAmountOfMeasurements repeats the record length rules to count values without building a log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZenlaVo.Lib;
using TempReport.API;
using nanoFox;
using Classes;
using System.IO;
using Json = Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TempReportCore
{
    public class DataLog
    {
        /// <summary>
        /// Serial number of node 
        /// </summary>
        public uint NodeSerialNumber { get; set; }

        /// <summary>
        /// Date time of first Mission start in log.
        /// </summary>
        public DateTime? MissionStartDate { get; set; }


        /// <summary>
        /// Date time of the last measurement in log.
        /// </summary>
        public DateTime? LastMeasurementDate
        {
            get
            {
                // Returns the latest of the three sensor dates, ignoring nulls, and null only when
                // all three are null. On equal dates the later-listed sensor wins through the else
                // branches. Example: sensor 1 at 10:00, sensor 2 null, sensor 3 at 09:00 gives
                // 10:00 by the fourth-case branch. The final block is reached only when all three
                // are set.
                if (Sensor1LastMeasurementDate == null && Sensor2LastMeasurementDate == null && Sensor3LastMeasurementDate == null) return null;
                if (Sensor1LastMeasurementDate == null && Sensor2LastMeasurementDate == null && Sensor3LastMeasurementDate != null) return Sensor3LastMeasurementDate;
                if (Sensor1LastMeasurementDate == null && Sensor2LastMeasurementDate != null && Sensor3LastMeasurementDate == null) return Sensor2LastMeasurementDate;
                if (Sensor1LastMeasurementDate != null && Sensor2LastMeasurementDate == null && Sensor3LastMeasurementDate == null) return Sensor1LastMeasurementDate;
                if (Sensor1LastMeasurementDate == null && Sensor2LastMeasurementDate != null && Sensor3LastMeasurementDate != null)
                {
                    if (Sensor2LastMeasurementDate > Sensor3LastMeasurementDate)
                        return Sensor2LastMeasurementDate;
                    else
                        return Sensor3LastMeasurementDate;
                }
                if (Sensor1LastMeasurementDate != null && Sensor2LastMeasurementDate == null && Sensor3LastMeasurementDate != null)
                {
                    if (Sensor1LastMeasurementDate > Sensor3LastMeasurementDate)
                        return Sensor1LastMeasurementDate;
                    else
                        return Sensor3LastMeasurementDate;
                }
                if (Sensor1LastMeasurementDate != null && Sensor2LastMeasurementDate != null && Sensor3LastMeasurementDate == null)
                {
                    if (Sensor1LastMeasurementDate > Sensor2LastMeasurementDate)
                        return Sensor1LastMeasurementDate;
                    else
                        return Sensor2LastMeasurementDate;
                }
                {
                    if (Sensor1LastMeasurementDate > Sensor2LastMeasurementDate)
                    {
                        if (Sensor1LastMeasurementDate > Sensor3LastMeasurementDate)
                            return Sensor1LastMeasurementDate;
                        else
                            return Sensor3LastMeasurementDate;
                    }
                    else
                    {
                        if (Sensor2LastMeasurementDate > Sensor3LastMeasurementDate)
                            return Sensor2LastMeasurementDate;
                        else
                            return Sensor3LastMeasurementDate;
                    }
                }
            }
        }

        /// <summary>
        /// Set together by a LastMeasurementDateTime message: the epoch 2001-01-01 UTC when the
        /// sensor's offset is 0xFFFF, otherwise the message's base time minus that offset.
        /// </summary>
        public DateTime? Sensor1LastMeasurementDate;

        public DateTime? Sensor2LastMeasurementDate;

        public DateTime? Sensor3LastMeasurementDate;

        public List<int> pages = new List<int>();

        /// <summary>
        /// Keyed by the integer sensor value; each list holds raw, undecoded values in the order
        /// the records were read, and saveToDTA decodes them.
        /// </summary>
        public Dictionary<int, List<double>> values = new Dictionary<int, List<double>>();
        /// <summary>
        /// Seconds between measurements per sensor; a 0 here makes isSensorPresent report the
        /// sensor as absent.
        /// </summary>
        private Dictionary<int, int> intervals = new Dictionary<int, int>();
        private Dictionary<int, DataFormat> dataFormats = new Dictionary<int, DataFormat>();
        /// <summary>
        /// Time of each sensor's first value, set to the mission start and then moved back by
        /// processSensorTimeStamp.
        /// </summary>
        public Dictionary<int, DateTime> startTimes = new Dictionary<int, DateTime>();

        public string Location = "";
        public string comments = "";

        /// <summary>
        /// Readout contructor.
        /// </summary>
        /// <param name="data">readed pages</param>
        public DataLog(List<byte[]> data, bool skipSpecialMessage, out int processedPages)
        {
            // Ends as the number of pages up to the one holding the last data message, counting
            // only non-null pages; stays 0 if there are none.
            processedPages = 0;
            int index = -1;
            foreach (var message in getMessages(data))
            {
                index++;
                if (message is SpecialMessage)
                {
                    if (message[0] == (byte)SpecialMessageType.Location)
                    {
                        // The message body after the type byte is taken as UTF-8 text; a later
                        // Location message replaces an earlier one.
                        this.Location = System.Text.Encoding.UTF8.GetString(message.GetRange(1, message.Count - 1).ToArray());
                    }
                    else if (message[0] == (byte)SpecialMessageType.LastMeasurementDateTime)
                    {
                        // Four big-endian bytes from offset 1 give seconds since 2001-01-01 UTC;
                        // bytes 5 and 6 are not read here.
                        long dateTime = extractInt4(message, 1);
                        DateTime result = new DateTime(2001, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc).AddSeconds(dateTime);

                        // Each sensor has a two-byte offset in seconds counted back from the base
                        // time. Example: base 3600 gives 01:00 UTC, and an offset of 60 gives
                        // sensor 1 a last measurement at 00:59 UTC.
                        long sensor1DateTime = extractInt2(message, 7);
                        Sensor1LastMeasurementDate = new DateTime(2001, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                        if (sensor1DateTime != 0xFFFF)
                            Sensor1LastMeasurementDate = result.AddSeconds(-sensor1DateTime);

                        long sensor2DateTime = extractInt2(message, 9);
                        Sensor2LastMeasurementDate = new DateTime(2001, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                        if (sensor2DateTime != 0xFFFF)
                            Sensor2LastMeasurementDate = result.AddSeconds(-sensor2DateTime);

                        long sensor3DateTime = extractInt2(message, 11);
                        Sensor3LastMeasurementDate = new DateTime(2001, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
                        if (sensor3DateTime != 0xFFFF)
                            Sensor3LastMeasurementDate = result.AddSeconds(-sensor3DateTime);

                    }
                    else if (skipSpecialMessage == false)
                    {
                        // Location and last-measurement messages above are parsed even when
                        // skipSpecialMessage is true; only the messages from here on are skipped.
                        if (message[0] == (byte)SpecialMessageType.NewMissionStart)
                        {
                            long dateTime = extractInt4(message, 1);
                            this.MissionStartDate = new DateTime(2001, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc).AddSeconds(dateTime);

                            this.setTimeStamp(Sensor.BatterySensor, this.MissionStartDate.Value);
                            this.setTimeStamp(Sensor.Sensor1, this.MissionStartDate.Value);
                            this.setTimeStamp(Sensor.Sensor2, this.MissionStartDate.Value);
                            this.setTimeStamp(Sensor.Sensor3, this.MissionStartDate.Value);

                            // Bytes 5 to 12 hold one period byte and one format byte per sensor,
                            // in the order battery, sensor 1, sensor 2, sensor 3.
                            this.setInterval(Sensor.BatterySensor, ((MeasurementPeriod)message[5]).MeasurementPeriodToSeconds());
                            this.setInterval(Sensor.Sensor1, ((MeasurementPeriod)message[7]).MeasurementPeriodToSeconds());
                            this.setInterval(Sensor.Sensor2, ((MeasurementPeriod)message[9]).MeasurementPeriodToSeconds());
                            this.setInterval(Sensor.Sensor3, ((MeasurementPeriod)message[11]).MeasurementPeriodToSeconds());

                            this.setDataFormat(Sensor.BatterySensor, (DataFormat)message[6]);
                            this.setDataFormat(Sensor.Sensor1, (DataFormat)message[8]);
                            this.setDataFormat(Sensor.Sensor2, (DataFormat)message[10]);
                            this.setDataFormat(Sensor.Sensor3, (DataFormat)message[12]);
                        }
                        else if (message[0] == (byte)SpecialMessageType.UpdateRuntimeSensor)
                        {
                            processSensorTimeStamp(Sensor.BatterySensor, message);
                        }
                        else if (message[0] == (byte)SpecialMessageType.UpdateSensor1)
                        {
                            processSensorTimeStamp(Sensor.Sensor1, message);
                        }
                        else if (message[0] == (byte)SpecialMessageType.UpdateSensor2)
                        {
                            processSensorTimeStamp(Sensor.Sensor2, message);
                        }
                        else if (message[0] == (byte)SpecialMessageType.UpdateSensor3)
                        {
                            processSensorTimeStamp(Sensor.Sensor3, message);
                        }
                        else if (message[0] == (byte)SpecialMessageType.UserComment)
                        {
                            this.comments = System.Text.Encoding.UTF8.GetString(message.GetRange(1, message.Count - 1).ToArray());
                        }
                        else if (message[0] == (byte)SpecialMessageType.UserSelectedUserInfo)
                        {
                            // Skipped, not parsed.
                        }
                        else if (message[0] == (byte)SpecialMessageType.UserSelectedUserInfoEx)
                        {
                            // Skipped, not parsed.
                        }
                    }
                }
                else if (message is DataMessage)
                {
                    DataMessage m = (message as DataMessage);
                    // The top nibble of the first byte is the sensor number, so records for sensor
                    // numbers 0 and 1 are read and framed but add no values.
                    if (m[0] >= 0x20)
                    {
                        if (m.DLEN == 0)
                        {
                            // Every record kind checks its full length, which is one byte longer
                            // when DENC is not 1 because the value then takes two bytes.
                            int length = 3;
                            if (m.DENC != 1)
                                length = 4;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #5");
                            addValue((Sensor)m.SensorNumber, m.Value);
                        }
                        else if (m.DLEN == 0x01)
                        {
                            int length = 4;
                            if (m.DENC != 1)
                                length = 5;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #6");
                            // The byte after the value is a repeat count: the value is added that
                            // many times, and a count of 0 adds nothing.
                            int repCount = m.DENC == 1 ? m[3] : m[4];
                            for (int i = 0; i < repCount; i++)
                            {
                                addValue((Sensor)m.SensorNumber, m.Value);
                            }
                        }
                        else if ((m.DLEN >= 0x02 && m.DLEN <= 0x08) || (m.DLEN == 0x0A) || (m.DLEN == 0x0C))
                        {
                            // The base value is stored first, then the DLEN bytes after it are
                            // split into deltas, so each such record adds nine values.
                            int length = m.DLEN + 3;
                            if (m.DENC != 1)
                                length = m.DLEN + 4;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #7");
                            addValue((Sensor)m.SensorNumber, m.Value);
                            
                            List<byte> rawData = new List<byte>();
                            for (int x = 0; x < m.DLEN; x++)
                            {
                                if (m.DENC == 1)
                                {
                                    rawData.Add(m[3 + x]);
                                }
                                else
                                {
                                    rawData.Add(m[4 + x]);
                                }
                            }
                            // Each delta is added to the running value, not to the base. Example:
                            // base 100 with deltas 1, -2 stores 100, 101, 99.
                            int valueSum = 0;
                            double lastValue = m.Value;
                            foreach (int i in Utilities.BitSplit(m.DLEN, rawData))
                            {
                                lastValue = lastValue + Utilities.ZenlavoInt2Int(m.DLEN, i);
                                addValue((Sensor)m.SensorNumber, lastValue);
                                valueSum++;
                            }
                            // The split must yield exactly eight deltas; any other count aborts
                            // the whole parse with an exception.
                            if(valueSum != 8)
                            {
                                throw new Exception();
                            }
                            
                        }
                        else if (m.DLEN == 0x09)
                        {
                            int length = 5;
                            if (m.DENC != 1)
                                length = 6;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #8");
                            // Two bytes form a 16-bit repeat count, high byte first. Example: 0x01
                            // then 0x05 repeats the value 261 times.
                            int repType = m.DENC == 1 ? m[3] : m[4];
                            int repCount = m.DENC == 1 ? m[4] : m[5];
                            repCount = repCount + (256 * repType);
                            for (int i = 0; i < repCount; i++)
                            {
                                addValue((Sensor)m.SensorNumber, m.Value);
                            }
                        }
                    }
                    // Updated per data message; the out value is the caller's own variable, so a
                    // throw later on leaves it at the pages read so far.
                    processedPages = m.pageNumber + 1;
                }
            }
        }

        /// <summary>
        /// Debug only. Do not use in release.
        /// </summary>
        /// <param name="messages">All messages.</param>
        private static void dumpMessages(List<Message> messages)
        {
        }

        /// <summary>
        /// Debug only. Do not use in release.
        /// </summary>
        private static object dumpMessagesLocker = new object();

        /// <summary>
        /// Lazily yields one message at a time, so errors surface only as the caller iterates and
        /// messages before the error have already been handled. Special messages start with 0x1B
        /// 0x01; anything else is a data record whose length comes from the header's DENC and DLEN
        /// via the table below. A record must fit inside its page, since the reader throws on
        /// reading past the end.
        /// </summary>
        private static IEnumerable<Message> getMessages(List<byte[]> pages)
        {
            var SpecialMessageInProgress = new SpecialMessage();
            int position = 0;
            int pageCount = -1;
            foreach (var page in pages)
            {
                // Null pages are skipped and not counted, so pageNumber and the constructor's
                // processedPages count only non-null pages.
                if (page == null)
                    continue;
                pageCount++;
                DataReader r = new DataReader(page);
                // The first four bytes of every page are skipped before any record is looked for.
                r.Skip(4);
                byte bLast = 0xFF;
                byte bNext = 0xFF;
                bool endOfPage = false;
                while (true)
                {
                    // Zero bytes between records are skipped; reaching the page end here moves on
                    // to the next page.
                    while (true)
                    {
                        if (r.IsEndOfStream)
                        {
                            endOfPage = true;
                            break;
                        }
                        bLast = r.ReadByte();
                        if (bLast != 0) break;
                    }
                    if (endOfPage)
                        break;

                    bNext = r.ReadByte();
                    // Special messages end at a zero byte; 0x1B followed by 0x02 to 0x07 is an
                    // escape for bytes that cannot be written literally, and the held byte is
                    // added one step late. A 0x1B held from an escape is data, not a new escape.
                    if (bLast == 0x1B && bNext == 0x01)
                    {
                        // A fresh list for each special message, so lists already yielded are not
                        // changed by later parsing.
                        SpecialMessageInProgress = new SpecialMessage();

                        bLast = r.ReadByte();
                        if (bLast == 0)
                        {
                            // An empty special message carries nothing: read on to the next one.
                            continue;
                        }
                        else
                        {
                            byte b3 = r.ReadByte();
                            bool heldFromEscape = false;
                            // Each loop step adds the held byte and holds the new one, with
                            // escapes changing what is held. Traced: 0x1B 0x02 holds 0; 0x1B 0x03
                            // adds 0 and holds 0; 0x1B 0x04 holds 0x1B as data; 0x1B 0x05 adds
                            // 0x1B and holds 0x1B as data; 0x1B 0x06 holds 0x2B; 0x1B 0x07 adds
                            // 0x2B and holds 0x2B. The zero byte ends the loop.
                            while (b3 != 0)
                            {
                                if (heldFromEscape)
                                {
                                    SpecialMessageInProgress.Add(bLast);
                                    bLast = b3;
                                    heldFromEscape = false;
                                }
                                else if (bLast == 0x1B && b3 == 0x02)
                                    bLast = 0;
                                else if (bLast == 0x1B && b3 == 0x03)
                                {
                                    SpecialMessageInProgress.Add(0);
                                    bLast = 0;
                                }
                                else if (bLast == 0x1B && b3 == 0x04)
                                { bLast = 0x1B; heldFromEscape = true; }
                                else if (bLast == 0x1B && b3 == 0x05)
                                { SpecialMessageInProgress.Add(0x1B); bLast = 0x1B; heldFromEscape = true; }
                                else if (bLast == 0x1B && b3 == 0x06)
                                    bLast = 0x2B;
                                else if (bLast == 0x1B && b3 == 0x07)
                                { SpecialMessageInProgress.Add(0x2B); bLast = 0x2B; }
                                else
                                {
                                    SpecialMessageInProgress.Add(bLast);
                                    bLast = b3;
                                }
                                b3 = r.ReadByte();
                            }
                        }
                        // The byte still held when the terminating zero is read is the message's
                        // last byte.
                        SpecialMessageInProgress.Add(bLast);
                        yield return SpecialMessageInProgress;
                    }
                    else
                    {
                        // The record's offset in its page, for the errors below.
                        position = r.Position - 2;
                        DataMessage dm = new DataMessage(pageCount);
                        dm.Add(bLast);
                        dm.Add(bNext);

                        // Total record length, header included, indexed first by DENC and then by
                        // DLEN. Example: DENC 1 with DLEN 0 is 3 bytes; DENC 2 with DLEN 4 is 9
                        // bytes, so 7 more are read.
                        int[][] lengths = {
                            new int[]{},
                            new int[]{ 3, 4, 5, 6, 7, 8, 9, 10, 11, 5, 13, 0, 15 },
                            new int[]{ 4, 5, 6, 7, 8, 9, 10, 11, 12, 6, 14, 0, 16 },
                            new int[]{ 4, 5, 6, 7, 8, 9, 10, 11, 12, 6, 14, 0, 16 }};
                        // Reading DENC throws for 0, and values 4 to 7 or DLEN 13 to 15 fall
                        // outside the table and throw here after dumping the page.
                        if (dm.DENC >= lengths.Length)
                        {
                            RFNode.DumpPage("Exception", -1, page, 16);
                            throw new CorruptedLogException("Error #191220141525: Corrupted data in log. pos=" + position);
                        }
                        if (dm.DLEN >= lengths[dm.DENC].Length)
                        {
                            RFNode.DumpPage("Exception", -1, page, 16);
                            throw new CorruptedLogException("Error #191120131422: Corrupted data in log. pos=" + position);
                        }
                        // The two header bytes are already in the record, so only the rest is
                        // read.
                        byte[] left = r.ReadBytes(lengths[dm.DENC][dm.DLEN] - 2);
                        dm.AddRange(left);
                        yield return dm;
                    }
                }
            }
        }

        /// <summary>
        /// Copies length bytes starting at from; a range past the end of data throws from the array
        /// indexer.
        /// </summary>
        private static byte[] ByteArraySubstr(byte[] data, int from, int length)
        {
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = data[from + i];
            }
            return result;
        }

        /// <summary>
        /// Big-endian 32-bit value. Example: 00 00 0E 10 gives 3600.
        /// </summary>
        public static long extractInt4(byte[] data, int offset)
        {
            return (((long)data[offset] << 24) +
                    ((long)data[offset + 1] << 16) +
                    ((long)data[offset + 2] << 8) +
                    (long)data[offset + 3]);
        }

        public static long extractInt4(List<byte> data, int offset)
        {
            return (((long)data[offset] << 24) +
                    ((long)data[offset + 1] << 16) +
                    ((long)data[offset + 2] << 8) +
                    (long)data[offset + 3]);
        }

        /// <summary>
        /// Big-endian 16-bit value. Example: 01 2C gives 300.
        /// </summary>
        public static long extractInt2(List<byte> data, int offset)
        {
            return ((long)(data[offset] << 8) +
                    (long)data[offset + 1]);
        }

        /// <summary>
        /// Big-endian 24-bit value. Example: 01 00 02 gives 65538.
        /// </summary>
        public static uint extractInt3(byte[] logData, int offset)
        {
            uint result = 0;
            result = result + logData[offset] * 256u * 256u;
            result = result + logData[offset + 1] * 256u;
            result = result + logData[offset + 2];
            return result;
        }

        public static uint extractInt3(List<byte> logData, int offset)
        {
            uint result = 0;
            result = result + logData[offset] * 256u * 256u;
            result = result + logData[offset + 1] * 256u;
            result = result + logData[offset + 2];
            return result;
        }

        /// <summary>
        /// Counts the measurements stored in the given pages.
        /// </summary>
        /// <param name="data">readed pages</param>
        /// <returns>Returns amount of measurements, 0 if the log can't be parsed.</returns>
        public static int GetAmountOfMeasurements(List<byte[]> data)
        {
            // Uses the same sensor filter and length checks as the constructor but only counts: a
            // delta record counts 9, DLEN 1 counts its repeat byte and DLEN 9 its 16-bit repeat
            // count.
            int count = 0;
            try
            {
                foreach (Message message in getMessages(data))
                {
                    DataMessage m = message as DataMessage;
                    if (m != null && m[0] >= 0x20)
                    {
                        if (m.DLEN == 0)
                        {
                            int length = 3;
                            if (m.DENC != 1)
                                length = 4;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #1");
                            count++;
                        }
                        else if (m.DLEN == 0x01)
                        {
                            int length = 4;
                            if (m.DENC != 1)
                                length = 5;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #2");
                            count += m.DENC == 1 ? m[3] : m[4];
                        }
                        else if ((m.DLEN >= 0x02 && m.DLEN <= 0x08) || (m.DLEN == 0x0A) || (m.DLEN == 0x0C))
                        {
                            int length = m.DLEN + 3;
                            if (m.DENC != 1)
                                length = m.DLEN + 4;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #3");
                            count++;
                            // One base value plus the eight deltas the constructor requires.
                            count += 8;
                        }
                        else if (m.DLEN == 0x09)
                        {
                            int length = 5;
                            if (m.DENC != 1)
                                length = 6;
                            if (m.Count != length) throw new CorruptedLogException("Wrong length of record. #4");
                            int repType = m.DENC == 1 ? m[3] : m[4];
                            int repCount = m.DENC == 1 ? m[4] : m[5];
                            count += repCount + (256 * repType);
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including one raised lazily inside getMessages, makes the whole
                // count 0 rather than a partial total.
                return 0;
            }
            return count;
        }

        public class Message : List<byte>
        {
        }

        /// <summary>
        /// Header byte 0 holds the sensor number in the high nibble and DLEN in the low nibble;
        /// byte 1 holds four high value bits, the inversion flag (0x08) and DENC (low three bits).
        /// </summary>
        public class DataMessage : Message
        {
            public int pageNumber { get; set; }

            public DataMessage(int pageNumber)
            {
                this.pageNumber = pageNumber;
            }

            /// <summary>
            /// Selects the record kind: 0 single value, 1 short repeat, 2 to 8, 10 and 12 delta
            /// block, 9 long repeat.
            /// </summary>
            public int DLEN
            {
                get { return this[0] & 0x0F; }
            }

            public Sensor SensorNumber
            {
                get { return (Sensor)((this[0] & 0xF0) >> 4); }
            }
            private bool ValueInversionFlag
            {
                get { return (this[1] & 0x08) == (0x08); }
            }
            public byte DENC
            {
                // Throws when zero, so any record with DENC 0 is rejected at the first use of this
                // property.
                get { byte result = (byte)(this[1] & 0x07); if (result == 0) throw new CorruptedLogException("Wrong DENC = 0"); return result; }
            }

            /// <summary>
            /// Builds the value from the high nibble of byte 1 plus one byte (DENC 1) or two bytes
            /// (DENC 2 or 3); the inversion flag inverts the low byte, and DENC 3 also inverts the
            /// second byte.
            /// </summary>
            public double Value
            {
                get
                {
                    if (this.Count < 3) throw new CorruptedLogException("To short message");
                    if (DENC == 1)
                    {
                        byte result = this[2];
                        if (ValueInversionFlag)
                            result = (byte)~result;
                        // The nibble times 16 sets bits 8 to 11. Example: byte 1 = 0x31 and byte 2
                        // = 0x05 gives 5 + 0x30 * 16 = 773.
                        return result + (this[1] & 0xF0) * 16;
                    }
                    else if (DENC == 2 || DENC == 3)
                    {

                        byte low = this[2];
                        if (ValueInversionFlag)
                            low = (byte)~low;
                        byte high = this[3];
                        if (DENC == 3)
                            high = (byte)~high;
                        // Example: byte 1 = 0x12, byte 2 = 0x01, byte 3 = 0x02 gives (1 + 256) *
                        // 256 + 2 = 65794.
                        return ((low + ((this[1] & 0xF0) * 16)) * 256) + high;
                    }
                    else
                        throw new Exception("Wrong DENC.");
                }
            }

        }

        public class SpecialMessage : Message
        {
        }

        /// <summary>
        /// Forward-only reader over one page; every read checks the remaining length first and
        /// throws a plain exception rather than returning short data.
        /// </summary>
        public class DataReader
        {
            int pos = 0;
            byte[] data;
            int len;
            public DataReader(byte[] data)
            {
                this.data = data;
                this.len = this.data.Length;
            }
            public void Skip(int count)
            {
                if (pos + count > len)
                    throw new Exception("Unexpected end of stream.");
                pos = pos + count;
            }
            public byte ReadByte()
            {
                if (pos + 1 > len)
                    throw new Exception("Unexpected end of stream.");
                return data[pos++];
            }
            public byte[] ReadBytes(int count)
            {
                if (pos + count > len)
                    throw new Exception("Unexpected end of stream.");
                byte[] result = new byte[count];
                Array.Copy(data, pos, result, 0, count);
                pos += count;
                return result;
            }
            public int Position
            {
                get { return pos; }
            }
            public bool IsEndOfStream
            {
                get { return (pos >= len); }
            }
        }
    
        /// <summary>
        /// Parses the pages and then sets the serial number, which the constructor itself does not
        /// receive.
        /// </summary>
        public static DataLog getLog(List<byte[]> data, uint serialNumber, bool skipSpecialMessage, out int processedPages)
        {
            return new DataLog(data, skipSpecialMessage, out processedPages) { NodeSerialNumber = serialNumber };
        }

        /// <summary>
        /// Only sensors that have an interval entry can be listed, so a sensor with values but no
        /// interval or format is left out.
        /// </summary>
        public List<Sensor> getSensors()
        {
            List<Sensor> result = new List<Sensor>();
            foreach (var key in intervals.Keys)
            {
                if (isSensorPresent((Sensor)key))
                    result.Add((Sensor)key);
            }
            return result;
        }

        /// <summary>
        /// Check if one of the sensors has data.
        /// </summary>
        /// <param name="sensor">Sensor ID.</param>
        /// <returns>Returns true if the sensor has data.</returns>
        public bool isSensorPresent(Sensor sensor)
        {
            // Needs both a nonzero interval and a format other than NONE; having stored values is
            // not checked.
            if (!intervals.ContainsKey((int)sensor))
                return false;
            if (intervals[(int)sensor] == 0)
                return false;
            if (!dataFormats.ContainsKey((int)sensor))
                return false;
            if (dataFormats[(int)sensor] == DataFormat.NONE)
                return false;
            return true;
        }
        /// <summary>
        /// Returns DataFormat of given sensor.
        /// </summary>
        /// <param name="sensor">Sensor ID.</param>
        /// <returns>Returns sensor DataFormat.</returns>
        public DataFormat getFormat(Sensor sensor)
        {
            // Throws KeyNotFoundException for a sensor with no format set; getInterval and
            // getTimeStamp behave the same way.
            return dataFormats[(int)sensor];
        }
        /// <summary>
        /// Adds measurement value to the read out.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <param name="value">Value to save in context.</param>
        public void addValue(Sensor sensor, double value)
        {
            // Creates the sensor's list on its first value, so getValueCount returns 0 for sensors
            // that have never had a value.
            if (!values.ContainsKey((int)sensor))
            {
                values[(int)sensor] = new List<double>();
            }
            values[(int)sensor].Add(value);
        }
        /// <summary>
        /// Sets the interval of reading/measurements for sensor.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <param name="intervalInSeconds">Interval to save in context.</param>
        public void setInterval(Sensor sensor, int intervalInSeconds)
        {
            intervals[(int)sensor] = intervalInSeconds;
        }
        /// <summary>
        /// Gets the interval of reading/measurements for given sensor.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <returns>Returns interval in seconds.</returns>
        public int getInterval(Sensor sensor)
        {
            return intervals[(int)sensor];
        }
        /// <summary>
        /// Sets the timestamp of last measurement for given sensor.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <param name="timeStamp">DateTime value to save in context.</param>
        public void setTimeStamp(Sensor sensor, DateTime timeStamp)
        {
            startTimes[(int)sensor] = timeStamp;
        }

        /// <summary>
        /// Gets the timestamp of last measurement for given sensor.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <returns>Returns DateTime value.</returns>
        public DateTime getTimeStamp(Sensor sensor)
        {
            return startTimes[(int)sensor];
        }
        /// <summary>
        /// Returns amount of all measurements performed.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <returns>Returns amount of measurements.</returns>
        public int getValueCount(Sensor sensor)
        {
            if (!values.ContainsKey((int)sensor))
                return 0;
            return values[(int)sensor].Count;
        }
        /// <summary>
        /// Saves measures of given sensor to dta file.
        /// </summary>
        /// <param name="targetFile">FilePath of dta file to save.</param>
        /// <param name="sensor">Sensor of type Sensor.</param>
        public void saveToDTA(string targetFile, uint SerialNumber, Sensor sensor, string location)
        {
            // An existing target file is deleted before writing. The sensor must have values, a
            // format, an interval and a start time, or a dictionary lookup below throws.
            if (File.Exists(targetFile))
                File.Delete(targetFile);
            double[] data = values[(int)sensor].ToArray();
            if (dataFormats[(int)sensor] == DataFormat.RHUM_0_100)
            {
                // Works on a copy of the values. For humidity, an interior value below 2 between
                // two nonzero neighbours takes the previous, already corrected value. Example: 50,
                // 1, 52 becomes 50, 50, 52. The first and last values are never changed.
                for (int i = 1; i < data.Length - 1; i++)
                {
                    if (data[i - 1] != 0 && data[i] < 2 && data[i + 1] != 0)
                    {
                        data[i] = data[i - 1];
                    }
                }
            }
            // Raw values are truncated to uint and decoded according to the sensor's format before
            // saving.
            for (int i = 0; i < data.Length; i++)
                data[i] = Converter.DecodeValue(dataFormats[(int)sensor], (uint)data[i]);
            string unit = "";
            if (dataFormats[(int)sensor] == DataFormat.RHUM_0_100) unit = "H";
            if (dataFormats[(int)sensor] == DataFormat.AC_CURR_0_10A) unit = "A";
            if (dataFormats[(int)sensor] == DataFormat.VOLT_10mV) unit = "V";
            using (FileStream fs = File.Create(targetFile))
            {
                // Four header lines: a non-blank location takes the last slot and leaves three
                // slots for comment lines.
                string[] comms = new string[] { "", "", "", "" };
                int counter = 4;
                if (location != null && location.Trim().Length != 0)
                {
                    comms[3] = location;
                    counter--;
                }
                int currInd = 0;
                // Comment lines fill the free slots in order, and extra lines are joined with
                // spaces onto the last free slot. Example: no location and lines a to e give a, b,
                // c and "d e".
                foreach (string z in this.comments.Split('\n'))
                {
                    if (counter > 0)
                    {
                        comms[currInd] += z.Replace("\r", "");
                        counter--;
                        if (counter > 0)
                            currInd++;
                    }
                    else
                    {
                        comms[currInd] = comms[currInd] + " " + z.Replace("\r", "");
                    }
                }

                // Each header line is cut to at most 40 characters.
                if (comms[0].Length > 40) comms[0] = comms[0].Substring(0, 40);
                if (comms[1].Length > 40) comms[1] = comms[1].Substring(0, 40);
                if (comms[2].Length > 40) comms[2] = comms[2].Substring(0, 40);
                if (comms[3].Length > 40) comms[3] = comms[3].Substring(0, 40);
                string nodeId = SerialNumber.ToString();
                // Sensor 2 and sensor 3 files get a suffix on the node id, so their names differ
                // from the base serial number.
                if (sensor == Sensor.Sensor2) nodeId = nodeId + "_2";
                else if (sensor == Sensor.Sensor3) nodeId = nodeId + "_3";
                // The start time is stored in UTC and converted to local time for the file.
                DTAFile.Save(fs, data, intervals[(int)sensor], nodeId, comms, startTimes[(int)sensor].ToLocalTime(), unit);
            }
        }

        /// <summary>
        /// Sets DataFormat of given sensor.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <param name="dataFormat">DataFormat to save in context.</param>
        public void setDataFormat(Sensor sensor, DataFormat dataFormat)
        {
            dataFormats[(int)sensor] = dataFormat;
        }

        /// <summary>
        /// Reads Message data and save info about sensor measurements.
        /// </summary>
        /// <param name="sensor">Sensor of type Sensor.</param>
        /// <param name="message">Message containing intervals and timestamp of sensor.</param>
        private void processSensorTimeStamp(Sensor sensor, DataLog.Message message)
        {
            // The message carries a time at offset 1, a period byte at 5 and a format byte at 6;
            // interval and format are set even when no values exist yet.
            int interval = ((MeasurementPeriod)message[5]).MeasurementPeriodToSeconds();
            setInterval(sensor, interval);
            setDataFormat(sensor, (DataFormat)message[6]);

            long dateTime = extractInt4(message, 1);
            DateTime result = new DateTime(2001, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc).AddSeconds(dateTime);

            // With no values read yet for the sensor there is no count to count back from, so the
            // start time stays unchanged.
            if (!values.ContainsKey((int)sensor))
            {
                return;
            }

            // The message time is taken as the time of the latest value read so far. Example:
            // interval 60 and 10 values give a start 540 seconds earlier.
            DateTime runtimeSensorTimeStart = result.AddSeconds(-interval * (values[(int)sensor].Count - 1));
            setTimeStamp(sensor, runtimeSensorTimeStart);
        }
    }
}
