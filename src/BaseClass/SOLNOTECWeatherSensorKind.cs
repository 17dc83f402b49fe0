/*
 * Kinds of reading a weather sensor may supply.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECWeatherSensorKind
    {
        temperature, soilMoisture, leak, airQuality
    }
}
