using System;
using System.IO;
using TempReport.API.PlugIns;
using ZenlaVo.Lib;

namespace TempReportCore
{
    /// <summary>
    /// A node's values, kept in the Database under the property names; nothing is cached here.
    /// </summary>
    public class RFNode
    {
        public uint SerialNumber { get; private set; }

        public RFNode(uint serial)
        {
            SerialNumber = serial;
        }

        public int LowBatteryState
        {
            get
            {
                int value;
                return int.TryParse(Database.getNodeValue(SerialNumber, "LowBatteryState"), out value) ? value : 0;
            }
            set { Database.setNodeValue(SerialNumber, "LowBatteryState", value.ToString()); }
        }

        public string Location
        {
            get { return Database.getNodeValue(SerialNumber, "Location"); }
            set { Database.setNodeValue(SerialNumber, "Location", value); }
        }

        public string MissionComment
        {
            get { return Database.getNodeValue(SerialNumber, "MissionComment"); }
            set { Database.setNodeValue(SerialNumber, "MissionComment", value); }
        }

        public string Password0Comment
        {
            get { return Database.getNodeValue(SerialNumber, "Password0Comment"); }
            set { Database.setNodeValue(SerialNumber, "Password0Comment", value); }
        }

        public string Password1Comment
        {
            get { return Database.getNodeValue(SerialNumber, "Password1Comment"); }
            set { Database.setNodeValue(SerialNumber, "Password1Comment", value); }
        }

        public string Password2Comment
        {
            get { return Database.getNodeValue(SerialNumber, "Password2Comment"); }
            set { Database.setNodeValue(SerialNumber, "Password2Comment", value); }
        }

        public string Password3Comment
        {
            get { return Database.getNodeValue(SerialNumber, "Password3Comment"); }
            set { Database.setNodeValue(SerialNumber, "Password3Comment", value); }
        }

        /// <summary>
        /// Kept as the hex of its bytes.
        /// </summary>
        public Classes.AlarmTasks AlarmTask
        {
            get
            {
                string hex = Database.getNodeValue(SerialNumber, "AlarmTask");
                if (hex == null) return null;
                return Classes.SerializedStuct.fromBytes<Classes.AlarmTasks>(Utilities.StringToByteArray(hex), 0);
            }
            set { Database.setNodeValue(SerialNumber, "AlarmTask", value == null ? null : value.ToBytes().ToHexString()); }
        }

        public DateTime? MissionTimeStamp
        {
            get { return Database.getNodeDateValue(SerialNumber, "MissionTimeStamp"); }
            set { Database.setNodeValue(SerialNumber, "MissionTimeStamp", value); }
        }

        public DateTime? SecurityTimestampBatch
        {
            get { return Database.getNodeDateValue(SerialNumber, "SecurityTimestampBatch"); }
            set { Database.setNodeValue(SerialNumber, "SecurityTimestampBatch", value); }
        }

        /// <summary>
        /// Appends a hex dump of a page to pages.dump.txt under Settings.DumpErrorPath; does nothing
        /// when that is empty.
        /// </summary>
        public static void DumpPage(string title, int pageNumber, byte[] page, int bytesPerLine)
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.DumpErrorPath)) return;
                Directory.CreateDirectory(Settings.DumpErrorPath);
                File.AppendAllText(Path.Combine(Settings.DumpErrorPath, "pages.dump.txt"),
                    string.Format("{0:dd.MM.yyyy HH:mm:ss} {1} page {2}{3}{4}", DateTime.Now, title, pageNumber, Environment.NewLine, Utilities.HexDump(page, bytesPerLine)));
            }
            catch (Exception)
            {
            }
        }
    }
}
