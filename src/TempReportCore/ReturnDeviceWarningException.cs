/*
 * Defines an exception type that carries no custom message or data.
 */
using System;

namespace TempReportCore
{
    public class ReturnDeviceWarningException : Exception
    {
        /// <summary>
        /// With no arguments, Message shows the base Exception default text.
        /// </summary>
        public ReturnDeviceWarningException()
        {
        }
    }
}
