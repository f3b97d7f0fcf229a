/*
 * Tracks, for each node serial, when the node was last updated directly, as whole seconds since 1
 * January 2001 UTC. LoadValues fills LastUpdates from the plug-in database's UpdatedDirectly
 * values, and SetLastDirectUpdate records a new time in both the map and the database. Both of
 * them raise IsDirty. A background thread started by StartUpdater checks that flag every second
 * and clears it under UpdateLocker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using TempReport.API;
using TempReport.API.PlugIns;

namespace TempReportCore
{
    public class ClientProfile
    {
        public string UserName { get; set; }
        public string AppVersion { get; set; }
        private static DateTime Epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Replaces LastUpdates with a new map, so it must run before SetLastDirectUpdate. Times at
        /// or before the epoch give zero or negative seconds and are left out.
        /// </summary>
        public void LoadValues()
        {
            LastUpdates = new Dictionary<uint, int>();
            lock (UpdateLocker)
            {
                foreach (var n in TempReport.API.PlugIns.Database.GetAllNodes())
                {
                    var val = TempReport.API.PlugIns.Database.getNodeDateValue(n, "UpdatedDirectly");
                    if (val.HasValue)
                    {
                        int lastUpdateEpochSeconds = (int)(val.Value - Epoch).TotalSeconds;
                        if (lastUpdateEpochSeconds > 0)
                        {
                            LastUpdates[n] = lastUpdateEpochSeconds;
                        }
                    }
                }
                IsDirty = true;
            }
        }

        bool IsDirty = false;

        /// <summary>
        /// IsBackground lets the process exit while the loop is still running. Any exception inside
        /// the loop is swallowed, so the thread keeps polling.
        /// </summary>
        public void StartUpdater()
        {
            updateThread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        if (IsDirty)
                        {
                            lock (UpdateLocker)
                            {
                                IsDirty = false;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            });
            updateThread.IsBackground = true;
            updateThread.Start();

        }

        /// <summary>
        /// For example, 2001-01-02 00:00 UTC gives 86400 seconds. The database value is written
        /// even when the time is too early for the map.
        /// </summary>
        public void SetLastDirectUpdate(uint serialNumber, DateTime value)
        {
            int lastUpdateEpochSeconds = (int)(value - Epoch).TotalSeconds;
            if (lastUpdateEpochSeconds > 0)
            {
                LastUpdates[serialNumber] = lastUpdateEpochSeconds;
                IsDirty = true;
            }
            TempReport.API.PlugIns.Database.setNodeValue(serialNumber, "UpdatedDirectly", value);
        }

        object UpdateLocker = new object();

        private Thread updateThread;

        public Dictionary<uint, int> LastUpdates { get; set; }


        public void SetGatewayDisconnected(bool value)
        {
        }

    }
}
