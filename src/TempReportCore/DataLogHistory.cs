/*
 * Stores raw data-log pages and then derives per-log metadata from each page. Both public methods
 * write pages through Database.setPages first, then build a DataLog from each page alone. A
 * last-measurement time later than the stored one is saved, and a missing location is taken from
 * the node when the log id matches the node's mission timestamp. A page that fails to decode is
 * still stored but changes no metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using TempReport.API.PlugIns;

namespace TempReportCore
{
    public static class DataLogHistory
    {

        /// <summary>
        /// Returns false only when building the DataLog throws, and true even when the page yields
        /// neither a date nor a location. The date is converted to local time to line up with the
        /// AssumeLocal parsing of the stored string.
        /// </summary>
        static bool extractLocationAndLastMeasurement(byte[] data, out DateTime? lastMeasurement, ref DatalogObject log)
        {
            lastMeasurement = null;
            try
            {
                int processedPages = 0;
                DataLog rawData = new DataLog(new List<byte[]>() { data }, false, out processedPages);
                if (rawData.LastMeasurementDate.HasValue)
                    lastMeasurement = rawData.LastMeasurementDate.Value.ToLocalTime();
                if (!string.IsNullOrEmpty(rawData.Location))
                    log.Location = rawData.Location;
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        static void ProcessMetadata(uint serialNumber, string logId, byte[] data)
        {
            DatalogObject log = new DatalogObject(serialNumber, logId);
            DateTime? lastMeasurement = null;
            if (extractLocationAndLastMeasurement(data, out lastMeasurement, ref log))
            {
                if (lastMeasurement.HasValue)
                {
                    DateTime storedLastMeasurement = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // When the stored value is missing or not in this format, TryParseExact sets
                    // storedLastMeasurement to DateTime.MinValue, so any new measurement is newer.
                    DateTime.TryParseExact(Database.getLogsParameter(serialNumber, logId, "LastMeasurement"), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out storedLastMeasurement);
                    // The stored text keeps whole seconds only, so a new time in the same second
                    // but with nonzero milliseconds still counts as newer and rewrites the same
                    // string.
                    if (lastMeasurement > storedLastMeasurement)
                    {
                        storedLastMeasurement = lastMeasurement.Value;
                        // Must use the same pattern and culture as the parse above, or the next
                        // comparison falls back to DateTime.MinValue.
                        string value = storedLastMeasurement.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        Database.setLogsParameter(serialNumber, logId, "LastMeasurement", value);
                    }
                }
                if (log.Location == null)
                {
                    DateTime? missionStart = Database.getNodeDateValue(serialNumber, "MissionTimeStamp");
                    if (missionStart != null)
                    {
                        // Gives a 14-digit string with no separators. Only a log whose id equals
                        // it receives the node's Location.
                        string idCheck = missionStart.Value.ToString("ddMMyyyyHHmmss");
                        if (logId == idCheck)
                            log.Location = Database.getNodeValue(serialNumber, "Location");
                    }
                }
            }
        }

        /// <summary>
        /// The four lists are read in parallel by index. All pages are saved in one call before any
        /// metadata is processed.
        /// </summary>
        public static void RegisterPages(List<uint> serialNumbers, List<string> logids, List<uint> pageNumbers, List<byte[]> pages)
        {
            Database.setPages(serialNumbers, logids, pageNumbers, pages);
            for (int i = 0; i < pages.Count; i++)
            {
                ProcessMetadata(serialNumbers[i], logids[i], pages[i]);
            }
        }

        public static void RegisterPage(uint serialNumber, string logId, uint pageNumber, byte[] data)
        {
            Database.setPages(new List<uint>() { serialNumber }, new List<string>() { logId }, new List<uint>() { pageNumber }, new List<byte[]>() { data });
            ProcessMetadata(serialNumber, logId, data);
        }
    }
}
