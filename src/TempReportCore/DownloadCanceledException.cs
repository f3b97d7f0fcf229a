/*
 * Defines an Exception subclass with a parameterless constructor and no message or extra data.
 */
using System;

namespace TempReportCore
{
  public class DownloadCanceledException : Exception
  {
    public DownloadCanceledException() { }
  }
}
