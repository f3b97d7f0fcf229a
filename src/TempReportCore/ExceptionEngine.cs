/*
 * Appends an exception report to a text file beside the executing assembly: a separator, the local
 * time, the message with ex.ToString(), the stack trace and any inner exception. Every failure
 * while writing is swallowed, so logging never throws to its caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace TempReportCore
{
    public static class ExceptionEngine
    {
        public static void LogException(string userFriendlyMessage, Exception ex)
        {
            try
            {
                // A null ex throws here and is caught below, so nothing is written.
                string exceptionText = "Text: " + userFriendlyMessage + "\n" + ex.ToString();
                // AppendText creates the file if it is absent, and disposing the writer flushes
                // the entry.
                using (StreamWriter w = File.AppendText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TempReport.Exceptions.txt")))
                {
                    w.WriteLine("---------------------------------------------------------------------------------------");
                    w.WriteLine("Date : " + DateTime.Now.ToString());
                    w.WriteLine("Details : " + exceptionText);
                    w.WriteLine("StackTrace : " + ex.StackTrace);
                    if (ex.InnerException != null)
                        w.WriteLine("InnerException : " + ex.InnerException.ToString());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
