/*
 * An empty class with no fields or methods.
 */
using ZenlaVo.Lib;
using TempReport.API;

namespace TempReportCore
{
    public class DatalogSensor
    {

    }
}
