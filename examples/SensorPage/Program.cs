/*
 * The sensor page example: does Crestron Home's part and no more. It builds a sensor device from
 * the readings given, creates the owner, takes the attribute set the page offers, applies the
 * values given, then prints the properties, page markup and events the host receives; then the
 * device reports the second set of readings. It passes no licence, so it shows the page unlicensed.
 *
 *   SensorPage <readings> [set:<attribute>=<value> ...] [then <readings>]
 *   readings: temperature=25 (°C) humidity=40 pressure=1013 (hPa) power=120 energy=3.5 voltage=230
 *             co2=900 radon=50 pm25=12 flow=1.5 usage=20 battery=15 available=false
 *   e.g. set:TempScale=Imperial set:stSensorTemperatureHigh=76
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.Models.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SensorPage temperature=25 humidity=40 ... [set:TempScale=Imperial ...] [then temperature=20 ...]");
                return 2;
            }
            // Only the first then splits the arguments: temperature=25 set:TempScale=Imperial then
            // temperature=20 gives first = [temperature=25, set:TempScale=Imperial] and second =
            // [temperature=20]; without then, second is empty.
            int then = Array.IndexOf(args, "then");
            string[] first = then < 0 ? args : args.Take(then).ToArray();
            string[] second = then < 0 ? new string[0] : args.Skip(then + 1).ToArray();

            // The device starts available and in Celsius, so the readings given are taken as °C.
            var device = new SOLNOTECSensorDevice { Name = "Sensor", isAvailable = true, isCelsius = true };
            // The second set is read into a throwaway device only to check it before anything is
            // printed; the real device takes it later. If the first set fails, the second is not
            // checked.
            if (!read(device, first.Where(a => !a.StartsWith("set:"))) || !read(new SOLNOTECSensorDevice(), second))
                return 2;

            var owner = new CPLLCSDKSensorOwner(device, new CPLLCSDKDeviceSettings())
            {
                onPropertiesChanged = list =>
                {
                    Console.WriteLine("host: properties");
                    foreach (SOLNOTECPropertyBase p in list)
                        print(p);
                },
                onEvent = (id, desc) => Console.WriteLine($"host: event {id}: {desc}"),
                onException = (m, e) => Console.WriteLine($"host: exception {m}: {e.Message}")
            };

            // Filled by the callback passed to start; the set: loop below reads it, so it relies
            // on start having handed the set over by the time it returns.
            IList<ConfigurationItem> items = null;
            Console.WriteLine("host: start");
            owner.start(set =>
            {
                items = set;
                Console.WriteLine("host: attribute set");
                foreach (ConfigurationItem i in set)
                    Console.WriteLine($"  {i.Key} \"{i.Title}\" {i.Kind} units={i.Units} default={i.Default}");
            });
            Console.WriteLine($"host: actions {string.Join(", ", owner.Actions.Keys)}");
            Console.WriteLine($"host: events {string.Join(", ", owner.Events.Keys)}");

            // set: arguments are applied in order, so a later one for the same key overwrites an
            // earlier one.
            foreach (string a in first.Where(a => a.StartsWith("set:")))
            {
                // Drops the set: prefix and splits at the first '=' only; set:TempScale without
                // '=', or a key the set lacks, ends the run with code 2.
                string[] kv = a.Substring(4).Split('=', 2);
                ConfigurationItem item = items.FirstOrDefault(i => i.Key == kv[0]);
                if (item == null || kv.Length < 2)
                {
                    Console.Error.WriteLine($"no attribute {a}");
                    return 2;
                }
                // Written on the item the host was given; the attribute set's getString returns
                // this Value in place of the Default.
                item.Value = kv[1];
            }
            Console.WriteLine("host: values applied");
            // Called only after every set: value is written, so the owner sees them all at once.
            owner.applied();

            if (second.Length > 0)
            {
                Console.WriteLine($"device: reports {string.Join(" ", second)}");
                // The result is not checked because the same readings passed the check at the
                // start; reported() then stamps lastSeen and calls onUpdate.
                read(device, second);
                device.reported();
            }

            Console.WriteLine($"host: page as shown (licensed {owner.isLicensed})");
            foreach (SOLNOTECPropertyBase p in owner.Properties.Values)
                print(p);
            owner.Dispose();
            return 0;
        }

        private static void print(SOLNOTECPropertyBase p)
        {
            // Values print in the invariant culture, so 3.5 never shows as 3,5; a null value
            // prints as nothing.
            string text = Convert.ToString(p.valueObject, CultureInfo.InvariantCulture) ?? string.Empty;
            // Multi-line text goes under the name, each line indented four spaces and trailing
            // newlines dropped: a\nb\n prints as a line break, then a and b each on its own
            // indented line.
            Console.WriteLine($"  {p.Name} = " + (text.Contains('\n') ? "\n    " + text.TrimEnd('\n').Replace("\n", "\n    ") : text));
        }

        /// <summary>
        /// Sets each reading on the device; false (and a line on stderr) for one it does not know.
        /// </summary>
        private static bool read(SOLNOTECSensorDevice d, IEnumerable<string> readings)
        {
            // Stops at the first bad reading; readings before it stay set on the device.
            foreach (string r in readings)
            {
                string[] kv = r.Split('=', 2);
                double v = 0;
                // available takes any text and leaves v at 0; every other reading needs an
                // invariant-culture number, so 1.5 is accepted and 1,5 is not.
                if (kv.Length < 2 || (kv[0] != "available" && !double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)))
                {
                    Console.Error.WriteLine($"bad reading {r}");
                    return false;
                }
                // Each meter is created only while it is still null and the reading belongs to it,
                // so power=120 then voltage=230 share one meter; an unrelated reading leaves a
                // missing meter null.
                d.powerMeter ??= kv[0] is "power" or "energy" or "voltage" ? new SOLNOTECPowerMeter { canResetEnergy = true } : null;
                d.airQuality ??= kv[0] is "co2" or "radon" or "pm25" ? new SOLNOTECAirQuality() : null;
                d.waterMeter ??= kv[0] is "flow" or "usage" ? new SOLNOTECWaterMeter { isPresent = true } : null;
                switch (kv[0])
                {
                    // Anything but exactly false counts as available.
                    case "available": d.isAvailable = kv[1] != "false"; break;
                    // Sets both flags, so the reading counts as offered and as having arrived.
                    case "temperature": d.hasTemperature = d.temperatureReported = true; d.temperature = v; break;
                    case "humidity": d.hasHumidity = d.humidityReported = true; d.humidity = v; break;
                    case "pressure": d.hasPressure = d.pressureReported = true; d.pressure = v; d.pressureUnits = "hPa"; break;
                    case "battery": d.hasBattery = d.batteryReported = true; d.battery = v; break;
                    case "power": d.powerMeter.hasPower = d.powerMeter.powerReported = true; d.powerMeter.power = v; break;
                    case "energy": d.powerMeter.hasEnergy = d.powerMeter.energyReported = true; d.powerMeter.energy = v; break;
                    case "voltage": d.powerMeter.hasVoltage = d.powerMeter.voltageReported = true; d.powerMeter.voltage = v; break;
                    case "co2": d.airQuality.hasCarbonDioxide = d.airQuality.carbonDioxideReported = true; d.airQuality.carbonDioxide = v; break;
                    case "radon": d.airQuality.hasRadon = d.airQuality.radonReported = true; d.airQuality.radon = v; break;
                    case "pm25": d.airQuality.hasPm2p5 = d.airQuality.pm2p5Reported = true; d.airQuality.pm2p5 = v; break;
                    case "flow": d.waterMeter.hasFlowRate = d.waterMeter.flowRateReported = true; d.waterMeter.flowRate = v; break;
                    case "usage": d.waterMeter.hasUsageToday = d.waterMeter.usageTodayReported = true; d.waterMeter.usageToday = v; break;
                    // Unknown names fail here; the meter lines above create nothing for them.
                    default: Console.Error.WriteLine($"unknown reading {r}"); return false;
                }
            }
            return true;
        }
    }
}
