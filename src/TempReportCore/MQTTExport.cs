/*
 * Tracks, under the "MQTT" key, how many measurements of each log page have been handled;
 * RegisterPage parses a page only when it now holds more measurements than the stored count.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using TempReport.API.PlugIns;
using USBGatewayFactory;
using USB3GatewayFactory;
using TempReport.API;
using Newtonsoft.Json.Linq;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Exceptions;

namespace TempReportCore
{
    public class MQTTExport
    {
        public static void MarkAllPagesAsProcessed()
        {
        }

        public static void RegisterPage(uint serial, string logID, uint pageNumber, byte[] pageData)
        {
            int lastExportedValue = Database.getLogPageExportedValue("MQTT", serial, logID, pageNumber);

            int lastReading = DataLog.GetAmountOfMeasurements(new List<byte[]>() { pageData });

            if (lastReading > lastExportedValue)
            {
                int fragmentsInPage = 0;
                DataLog.getLog(new List<byte[]>() { pageData }, serial, false, out fragmentsInPage);

                // Any other fragment count keeps the old stored value, so the same page is parsed
                // again on the next call that finds it grown.
                if (fragmentsInPage == 1)
                {
                    Database.setLogPageExportedValue("MQTT", serial, logID, pageNumber, lastReading);
                }
            }
            
        }
        
    }
}
