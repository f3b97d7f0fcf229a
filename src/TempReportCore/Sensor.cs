/*
 * Numbers sensors from 3, so Sensor1 to Sensor3 are implicitly 4 to 6.
 */
namespace TempReportCore
{
    public enum Sensor
    {
        BatterySensor = 3,
        Sensor1,
        Sensor2,
        Sensor3
    }
}
