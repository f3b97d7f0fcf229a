using System;
using System.Collections.Generic;

namespace TempReport.API
{
    /// <summary>
    /// Access rights of a password or domain; AccessControl stores them as an int, and a node takes
    /// the low 16 bits.
    /// </summary>
    [Flags]
    public enum Permissions
    {
        None = 0,
        ChangeAlarmSettings = 1,
        All = -1
    }

    /// <summary>
    /// A gateway as the Database keeps it; an empty IPAddress means one found on the LAN.
    /// </summary>
    public class GatewayInfo
    {
        public string MAC { get; set; }
        public string Name { get; set; }
        public string IPAddress { get; set; }
    }

    /// <summary>
    /// A gateway a factory offers, as Gateway.factory holds the one in use.
    /// </summary>
    public class RegisteredGatewayInfo
    {
        public string Mac { get; set; }
        public string Name { get; set; }
        public GatewayFactory Factory { get; set; }
    }

    /// <summary>
    /// One kind of transport to gateways; prompts the gateways send go to promtHandler.
    /// </summary>
    public abstract class GatewayFactory
    {
        public delegate void OnPromtMessageEventHandler(List<byte> message);

        protected OnPromtMessageEventHandler promtHandler;

        protected GatewayFactory(OnPromtMessageEventHandler promtHandler)
        {
            this.promtHandler = promtHandler;
        }

        public abstract IEnumerable<RegisteredGatewayInfo> GetInfo();

        public abstract bool IsAvailable(string mac);

        /// <summary>
        /// Sends a request and returns the answer without its first byte, or null when none came.
        /// </summary>
        public abstract List<byte> SendMessage(string mac, List<byte> dataToSend);

        public abstract Type GetCurrentGatewayClass(string mac);

        public abstract void UsedCanceledNotification();
    }
}
