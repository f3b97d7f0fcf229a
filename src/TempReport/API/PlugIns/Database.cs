/*
 * Keeps plug-in data in one indented JSON file beside the executing assembly: nodes and their
 * named values, gateways, log parameters, log pages and export markers. Every call loads the whole
 * file under one lock. Readers deserialize and pick a value, and writers deserialize, change and
 * rewrite the file. Nothing is cached between calls, so edits made to the file outside this class,
 * as Program does for Gateways, are seen by the next call. A missing file reads as an empty store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace TempReport.API.PlugIns
{
    /// <summary>
    /// The plug-in database: nodes, their values, gateways and log pages, kept in one JSON file
    /// beside the executing assembly and read again on every call.
    /// </summary>
    public static class Database
    {
        class Store
        {
            /// <summary>
            /// Field names become the JSON property names. Fields absent from the file keep these
            /// empty initial values.
            /// </summary>
            public List<GatewayInfo> Gateways = new List<GatewayInfo>();
            public List<uint> Nodes = new List<uint>();
            /// <summary>
            /// The uint keys are stored as JSON property-name strings and parsed back on load.
            /// </summary>
            public Dictionary<uint, Dictionary<string, string>> NodeValues = new Dictionary<uint, Dictionary<string, string>>();
            /// <summary>
            /// Logs, Pages and Exported are keyed by slash-joined strings from Key. For example,
            /// serial 5, log A and page 3 give "5/A/3" in Pages.
            /// </summary>
            public Dictionary<string, Dictionary<string, string>> Logs = new Dictionary<string, Dictionary<string, string>>();
            public Dictionary<string, byte[]> Pages = new Dictionary<string, byte[]>();
            public Dictionary<string, int> Exported = new Dictionary<string, int>();
        }

        public static string FilePath
        {
            // Resolved from the assembly's location on every access, so the file follows the
            // executable rather than the working directory.
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TempReport.Database.json"); }
        }

        /// <summary>
        /// Serializes calls within this process only. Another process writing the same file is not
        /// held off.
        /// </summary>
        private static readonly object Locker = new object();

        static Store Load()
        {
            if (!File.Exists(FilePath)) return new Store();
            // DeserializeObject returns null for an empty file, which falls back to an empty
            // store.
            return JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) ?? new Store();
        }

        static T Read<T>(Func<Store, T> read)
        {
            // Every call works on a freshly deserialized store, so a returned list or dictionary
            // is detached from the file. Changing it saves nothing.
            lock (Locker) return read(Load());
        }

        static void Change(Action<Store> change)
        {
            lock (Locker)
            {
                Store store = Load();
                change(store);
                // Rewrites the whole store while still holding the lock, so other calls in this
                // process see either the old file or the new one.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(store, Formatting.Indented));
            }
        }

        static string Key(params object[] parts)
        {
            // Joins with slashes, so ("csv", 5, "A", 3) becomes "csv/5/A/3".
            return string.Join("/", parts);
        }

        public static void addNode(uint serialNumber)
        {
            // A serial already listed is not added again, so this method adds no duplicates.
            Change(s => { if (!s.Nodes.Contains(serialNumber)) s.Nodes.Add(serialNumber); });
        }

        public static void removeNode(uint serialNumber)
        {
            // Also drops the node's values. Its log parameters, pages and export markers stay.
            Change(s => { s.Nodes.Remove(serialNumber); s.NodeValues.Remove(serialNumber); });
        }

        public static bool IsNodeInList(uint serialNumber)
        {
            return Read(s => s.Nodes.Contains(serialNumber));
        }

        public static List<uint> GetAllNodes()
        {
            return Read(s => s.Nodes);
        }

        public static string getNodeValue(uint serialNumber, string name)
        {
            return Read(s =>
            {
                Dictionary<string, string> values;
                string value;
                // Returns null when either the node or the name is missing.
                if (s.NodeValues.TryGetValue(serialNumber, out values) && values.TryGetValue(name, out value)) return value;
                return null;
            });
        }

        public static void setNodeValue(uint serialNumber, string name, string value)
        {
            Change(s =>
            {
                if (!s.NodeValues.ContainsKey(serialNumber)) s.NodeValues[serialNumber] = new Dictionary<string, string>();
                // A null value removes the name rather than storing null. The node's dictionary
                // remains even when it becomes empty.
                if (value == null) s.NodeValues[serialNumber].Remove(name);
                else s.NodeValues[serialNumber][name] = value;
            });
        }

        public static DateTime? getNodeDateValue(uint serialNumber, string name)
        {
            string value = getNodeValue(serialNumber, name);
            if (value == null) return null;
            // Expects the round-trip "o" text that the DateTime overload below writes.
            // RoundtripKind restores the stored kind, and text Parse cannot read makes it throw
            // FormatException.
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static void setNodeValue(uint serialNumber, string name, DateTime? value)
        {
            // The "o" format keeps full ticks and the kind, so a UTC value ends in Z.
            setNodeValue(serialNumber, name, value.HasValue ? value.Value.ToString("o", CultureInfo.InvariantCulture) : null);
        }

        public static List<GatewayInfo> getGateways()
        {
            return Read(s => s.Gateways);
        }

        public static string getLogsParameter(uint serialNumber, string logId, string name, string defaultValue = null)
        {
            return Read(s =>
            {
                Dictionary<string, string> values;
                string value;
                if (s.Logs.TryGetValue(Key(serialNumber, logId), out values) && values.TryGetValue(name, out value)) return value;
                // The default is returned when the key or name is absent; it is not stored.
                return defaultValue;
            });
        }

        public static void setLogsParameter(uint serialNumber, string logId, string name, string value)
        {
            Change(s =>
            {
                string key = Key(serialNumber, logId);
                if (!s.Logs.ContainsKey(key)) s.Logs[key] = new Dictionary<string, string>();
                s.Logs[key][name] = value;
            });
        }

        /// <summary>
        /// Stores pages; the four lists are indexed together.
        /// </summary>
        public static void setPages(List<uint> serialNumbers, List<string> logIds, List<uint> pageNumbers, List<byte[]> pages)
        {
            Change(s =>
            {
                // The loop runs to pages.Count, so the other three lists need at least that many
                // items. A page already stored under the same key is replaced.
                for (int i = 0; i < pages.Count; i++) s.Pages[Key(serialNumbers[i], logIds[i], pageNumbers[i])] = pages[i];
            });
        }

        public static int getLogPageExportedValue(string exporter, uint serialNumber, string logId, uint pageNumber)
        {
            return Read(s =>
            {
                int value;
                // A page this exporter never marked reads as 0.
                return s.Exported.TryGetValue(Key(exporter, serialNumber, logId, pageNumber), out value) ? value : 0;
            });
        }

        public static void setLogPageExportedValue(string exporter, uint serialNumber, string logId, uint pageNumber, int value)
        {
            // Overwrites any earlier value for the same exporter, node, log and page.
            Change(s => s.Exported[Key(exporter, serialNumber, logId, pageNumber)] = value);
        }
    }
}
