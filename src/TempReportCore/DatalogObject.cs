/*
 * Describes one stored log for a node; its Location is read from and written to the plug-in
 * database on every access, keyed by the serial number and log id, while the other properties are
 * held only in memory.
 */
using System;
using System.Collections.Generic;
using TempReport.API;

namespace TempReportCore 
{
    public class DatalogObject 
    {
        public DateTime? LastMeasurement { get; set; }
        private string logId;
        private uint serialNumber;
        /// <summary>
        /// Gets or sets sensor Location in Log.
        /// </summary>
        public string Location
        {
            get
            {
                // Returns null when the database has no Location entry for this log.
                return TempReport.API.PlugIns.Database.getLogsParameter(serialNumber, logId, "Location", null);
            }
            set
            {
                TempReport.API.PlugIns.Database.setLogsParameter(serialNumber, logId, "Location", value);
            }
        }

        public Dictionary<int, DatalogSensor> Sensors { get; set; }

        public DatalogObject(uint serialNumber, string logId) 
        {
            this.serialNumber = serialNumber;
            this.logId = logId;
        }
    }
}
