/*
 * A sensor's readings as its driver last reported them. Each reading has a has flag (the device
 * offers it) and a Reported flag (a value has arrived). Power, air-quality and water readings live
 * in their own meters, which are null when the device has none. reported() marks the device seen
 * and tells onUpdate.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public bool isOn;
        public bool isCelsius;
        public DateTime lastSeen = DateTime.MinValue;

        public bool hasTemperature, temperatureReported;
        public double temperature;
        public bool hasHumidity, humidityReported;
        public double humidity;
        public bool hasPressure, pressureReported;
        public double pressure;
        public string pressureUnits;
        public bool hasAbsoluteHumidity, absoluteHumidityReported;
        public double absoluteHumidity;
        public bool hasLightLevel, lightLevelReported;
        public double lightLevel;
        public bool hasRelativeLight, relativeLightReported;
        public double relativeLight;
        public bool hasLightColorTemperature, lightColorTemperatureReported;
        public double lightColorTemperature;
        public bool hasInternalPhotosensor, internalPhotosensorReported;
        public double internalPhotosensor;
        public bool hasExternalPhotosensor, externalPhotosensorReported;
        public double externalPhotosensor;
        public bool hasBattery, batteryReported;
        public double battery;

        public SOLNOTECPowerMeter powerMeter;
        public SOLNOTECAirQuality airQuality;
        public SOLNOTECWaterMeter waterMeter;

        /// <summary>
        /// Called by reported(), on the reporting thread.
        /// </summary>
        public Action onUpdate;

        public void reported()
        {
            lastSeen = DateTime.Now;
            onUpdate?.Invoke();
        }

        /// <summary>
        /// Asks the device to start its energy count again: the meter's count goes back to 0.
        /// </summary>
        public void setResetEnergy()
        {
            if (powerMeter != null)
                powerMeter.energy = 0;
        }
    }
}
