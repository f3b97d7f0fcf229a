using System.Threading;

namespace TempReportCore
{
    /// <summary>
    /// The radio side of the gateway: wakes nodes before they are spoken to.
    /// </summary>
    public static class RFPort
    {
        private static readonly ManualResetEvent scriptComplete = new ManualResetEvent(true);

        /// <summary>
        /// Sends WakeUpNodeRequest at the given power with the given access; other messages wait
        /// in WaitForScriptComplete until it is done.
        /// </summary>
        public static void wakeUpNode(ref Classes.Range TxPower, uint nodeSerialID, AccessControl.Password access)
        {
            scriptComplete.Reset();
            try
            {
                Gateway.sendMessage(new Classes.WakeUpNodeRequest()
                {
                    Group = 0,
                    NodeSerialID = nodeSerialID,
                    RFPower = TxPower,
                    DomPass = access.DomPass,
                    DomainOrPassword = access.passwordHash
                });
            }
            finally
            {
                scriptComplete.Set();
            }
        }

        public static void WaitForScriptComplete()
        {
            scriptComplete.WaitOne();
        }
    }
}
