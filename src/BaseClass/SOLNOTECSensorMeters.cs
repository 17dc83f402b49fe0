/*
 * The reading groups of a sensor device: power meter, air quality and water meter. Plain readings,
 * each with its has and Reported flags.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPowerMeter
    {
        public bool canResetEnergy;
        /// <summary>
        /// The meter's own energy reset; when null the device's setResetEnergy is used.
        /// </summary>
        public Action onResetEnergy;

        public bool hasPower, powerReported;
        public double power;
        public bool hasVoltage, voltageReported;
        public double voltage;
        public bool hasAmperage, amperageReported;
        public double amperage;
        public bool hasEnergy, energyReported;
        public double energy;
        public bool hasFrequency, frequencyReported;
        public double frequency;
    }

    public class SOLNOTECAirQuality
    {
        public bool hasCarbonDioxide, carbonDioxideReported;
        public double carbonDioxide;
        public bool hasRadon, radonReported;
        public double radon;
        public bool hasPm2p5, pm2p5Reported;
        public double pm2p5;
        public bool hasPm10, pm10Reported;
        public double pm10;
        public bool hasIndex, indexReported;
        public double index;
        public bool hasVoc, vocReported;
        public double voc;
        public bool hasCarbonMonoxide, carbonMonoxideReported;
        public double carbonMonoxide;
        public List<string> activeWarnings;
    }

    public class SOLNOTECWaterMeter
    {
        public bool isPresent;
        public bool hasFlowRate, flowRateReported;
        public double flowRate;
        public bool hasUsageToday, usageTodayReported;
        public double usageToday;
        public bool hasUsageMonth, usageMonthReported;
        public double usageMonth;
    }
}
