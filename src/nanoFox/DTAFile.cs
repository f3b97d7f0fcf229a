/*
 * Writes a measurement series as UTF-8 text without a byte-order mark. It writes header lines for
 * the node, start, interval, unit, one comment per array entry and the value count, then one value
 * per line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace nanoFox
{
    /// <summary>
    /// A measurement series as plain text: a header of one "Name: value" line each, then one value
    /// a line.
    /// </summary>
    public static class DTAFile
    {
        public static void Save(Stream stream, double[] values, int intervalSeconds, string nodeId, string[] fourComments, DateTime start, string unit)
        {
            var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.WriteLine("Node: " + nodeId);
            // Invariant culture makes the file identical whatever the machine's regional settings.
            writer.WriteLine("Start: " + start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            writer.WriteLine("Interval: " + intervalSeconds.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("Unit: " + unit);
            // Writes Comment1, Comment2 and so on for every entry, whatever the array's length.
            for (int i = 0; i < fourComments.Length; i++)
                writer.WriteLine("Comment" + (i + 1) + ": " + fourComments[i]);
            writer.WriteLine("Values: " + values.Length.ToString(CultureInfo.InvariantCulture));
            foreach (double value in values)
                writer.WriteLine(value.ToString("R", CultureInfo.InvariantCulture));
            // The writer is flushed but not disposed, so the caller's stream stays open.
            writer.Flush();
        }
    }
}
