/*
 * Extension helpers that turn a MeasurementPeriod value into its length in seconds and render byte
 * arrays as uppercase hex text, optionally with a space after each byte.
 */
using System;
using System.Text;
using Classes;

namespace TempReportCore
{
  public static class Extensions
  {
    /// <summary>
    /// SensorIsNotLogged maps to 0 rather than to an error; _15_Min gives 15×60 = 900. Any value
    /// not listed throws, so each new enum member needs its own case here.
    /// </summary>
    public static int MeasurementPeriodToSeconds(this MeasurementPeriod period)
    {
      switch (period)
      {
        case MeasurementPeriod.SensorIsNotLogged:
          return 0;
        case MeasurementPeriod._1_Sec:
          return 1;
        case MeasurementPeriod._2_Sec:
          return 2;
        case MeasurementPeriod._5_Sec:
          return 5;
        case MeasurementPeriod._10_Sec:
          return 10;
        case MeasurementPeriod._15_Sec:
          return 15;
        case MeasurementPeriod._30_Sec:
          return 30;
        case MeasurementPeriod._1_Min:
          return 60;
        case MeasurementPeriod._2_Min:
          return 120;
        case MeasurementPeriod._5_Min:
          return 300;
        case MeasurementPeriod._10_Min:
          return 600;
        case MeasurementPeriod._15_Min:
          return 900;
        case MeasurementPeriod._30_Min:
          return 1800;
        case MeasurementPeriod._1_Hour:
          return 3600;
        case MeasurementPeriod._2_Hours:
          return 7200;
        case MeasurementPeriod._6_Hours:
          return 21600;
        default:
          throw new Exception("Wrong MeasurementPeriod value = " + period);
      }
    }

    /// <summary>
    /// Same as ToHexString(array, false), which gives no spaces.
    /// </summary>
    public static String ToHexString(this byte[] array) { return ToHexString(array, false); }

    /// <summary>
    /// Writes two uppercase hex digits per byte; with spaces, each byte is followed by one,
    /// trailing space included, so {0x0A, 0xFF} gives "0A FF ". A null array throws.
    /// </summary>
    public static String ToHexString(byte[] array, bool isWithSpace)
    {
      StringBuilder hex = new StringBuilder(array.Length * 2);
      foreach (var b in array)
      {
        if (isWithSpace)
          hex.AppendFormat("{0:X2} ", b);
        else
          hex.AppendFormat("{0:X2}", b);
      }
      return hex.ToString();
    }

  }
}
