/*
 * Exposes one node's stored values as properties, each read or written through Database by the
 * serial number given to the constructor and by the property's own name. Renaming a property
 * therefore changes the key it is stored under. Strings pass through unchanged, LowBatteryState
 * and AlarmTask are converted to and from text, and the two timestamps use Database's date
 * methods. DumpPage is a static helper that appends page dumps to a log file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using TempReport.API.PlugIns;
using ZenlaVo.Lib;

namespace TempReportCore
{
    /// <summary>
    /// A node's values, kept in the Database under the property names; nothing is cached here.
    /// </summary>
    public class RFNode
    {
        private readonly uint serialNumber;

        public RFNode(uint serial)
        {
            serialNumber = serial;
        }

        /// <summary>
        /// CallerMemberName fills in the calling member, so the Location getter reads the key
        /// "Location"; this holds only when it is called straight from the property accessor.
        /// </summary>
        string Value([CallerMemberName] string name = null)
        {
            return Database.getNodeValue(serialNumber, name);
        }

        void SetValue(string value, [CallerMemberName] string name = null)
        {
            Database.setNodeValue(serialNumber, name, value);
        }

        public int LowBatteryState
        {
            get
            {
                int value;
                // A missing or non-numeric value reads as 0.
                return int.TryParse(Value(), out value) ? value : 0;
            }
            set { SetValue(value.ToString()); }
        }

        public string Location
        {
            get { return Value(); }
            set { SetValue(value); }
        }

        public string MissionComment
        {
            get { return Value(); }
            set { SetValue(value); }
        }

        public string Password0Comment
        {
            get { return Value(); }
            set { SetValue(value); }
        }

        public string Password1Comment
        {
            get { return Value(); }
            set { SetValue(value); }
        }

        public string Password2Comment
        {
            get { return Value(); }
            set { SetValue(value); }
        }

        public string Password3Comment
        {
            get { return Value(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Kept as the hex of its bytes.
        /// </summary>
        public Classes.AlarmTasks AlarmTask
        {
            get
            {
                string hex = Value();
                // Null when the task was never stored or was cleared.
                if (hex == null) return null;
                // Turns the stored hex back into bytes and reads the task from offset 0.
                return Classes.SerializedStuct.fromBytes<Classes.AlarmTasks>(Utilities.StringToByteArray(hex), 0);
            }
            // Setting null passes a null string to Database instead of hex.
            set { SetValue(value == null ? null : value.ToBytes().ToHexString()); }
        }

        public DateTime? MissionTimeStamp
        {
            // These call Database directly, so nameof supplies the key that CallerMemberName
            // supplies elsewhere.
            get { return Database.getNodeDateValue(serialNumber, nameof(MissionTimeStamp)); }
            set { Database.setNodeValue(serialNumber, nameof(MissionTimeStamp), value); }
        }

        public DateTime? SecurityTimestampBatch
        {
            get { return Database.getNodeDateValue(serialNumber, nameof(SecurityTimestampBatch)); }
            set { Database.setNodeValue(serialNumber, nameof(SecurityTimestampBatch), value); }
        }

        /// <summary>
        /// Appends a hex dump of a page to pages.dump.txt under Settings.DumpErrorPath; does nothing
        /// when that is empty.
        /// </summary>
        public static void DumpPage(string title, int pageNumber, byte[] page, int bytesPerLine)
        {
            // Any exception from creating the folder or writing the file is swallowed, so a failed
            // dump never reaches the caller.
            try
            {
                if (string.IsNullOrEmpty(Settings.DumpErrorPath)) return;
                Directory.CreateDirectory(Settings.DumpErrorPath);
                // Each entry starts with the local time as day.month.year hours:minutes:seconds,
                // the title, "page" and its number, then the hex dump on the following lines.
                File.AppendAllText(Path.Combine(Settings.DumpErrorPath, "pages.dump.txt"),
                    string.Format("{0:dd.MM.yyyy HH:mm:ss} {1} page {2}{3}{4}", DateTime.Now, title, pageNumber, Environment.NewLine, Utilities.HexDump(page, bytesPerLine)));
            }
            catch (Exception)
            {
            }
        }
    }
}
