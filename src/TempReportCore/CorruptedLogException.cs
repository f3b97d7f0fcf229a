/*
 * Defines an Exception subclass whose only addition is a constructor taking a message.
 */
using System;

namespace TempReportCore
{
  public class CorruptedLogException : Exception
  {
    public CorruptedLogException(String message) : base(message) { }
  }
}
