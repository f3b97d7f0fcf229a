/*
 * Small helpers that supply the application version string and pass node add and remove calls to
 * the plug-in database.
 */
using System;
using System.Reflection;
using TempReport.API.PlugIns;
using ZenlaVo.Lib;

namespace TempReportCore
{
    public static class TempReportCore
    {
        /// <summary>
        /// Returns major.minor of the entry assembly, for example "3.2" for version 3.2.1.0.
        /// Returns an empty string when the entry assembly, its name or its version is missing.
        /// </summary>
        public static string GetVersion()
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly != null && assembly.GetName() != null && assembly.GetName().Version != null)
                return assembly.GetName().Version.ToString(2);
            return "";
        }



        public static void RemoveNode(uint serialNumber)
        {
            TempReport.API.PlugIns.Database.removeNode(serialNumber);
        }

        public static void AddNode(uint serialNumber)
        {
            TempReport.API.PlugIns.Database.addNode(serialNumber);
        }


    }
}
