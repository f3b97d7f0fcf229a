/*
 * Exception for a busy RF link, always reporting one fixed Message text.
 */
using System;

namespace TempReportCore
{
    public class RFLinkBusyException : Exception
    {
        public override string Message
        {
            get
            {
                return "RF Link is Busy, please wait and try again.";
            }
        }
    }
}
