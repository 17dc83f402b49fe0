/*
 * The sensor device page run by its owner as Crestron Home runs it (the test does the
 * host's part: takes the attribute set, applies values, licenses through the owner).
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.Models.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SensorPageTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from this device and
        /// these settings, which some tests change before calling start.
        /// </summary>
        private readonly CPLLCSDKDeviceSettings settings = new CPLLCSDKDeviceSettings();
        /// <summary>
        /// The device starts at 25 °C, already reported and available.
        /// </summary>
        private readonly SOLNOTECSensorDevice device = new SOLNOTECSensorDevice
        {
            Name = "Hall", isAvailable = true, isCelsius = true, hasTemperature = true, temperatureReported = true, temperature = 25
        };
        private readonly List<string> events = new List<string>();
        private readonly List<List<string>> batches = new List<List<string>>();
        private CPLLCSDKSensorOwner owner;

        /// <summary>
        /// Plays the host's part in order: start hands over the configuration items, each Key=Value
        /// string is written into its item, applied signals that the values are in, and
        /// licenseState(true) licenses the page; items.Single fails the test on an unknown or
        /// repeated key.
        /// </summary>
        private void start(bool licensed, params string[] values)
        {
            IList<ConfigurationItem> items = null;
            owner = new CPLLCSDKSensorOwner(device, settings)
            {
                onEvent = (id, desc) => events.Add(desc),
                onPropertiesChanged = list => batches.Add(list.Select(p => p.Name).ToList())
            };
            owner.start(set => items = set);
            foreach (string[] kv in values.Select(v => v.Split('=')))
                items.Single(i => i.Key == kv[0]).Value = kv[1];
            owner.applied();
            if (licensed)
                owner.licenseState(true);
        }

        /// <summary>
        /// Throws InvalidCastException when T does not match the property's type.
        /// </summary>
        private T prop<T>(string name) => ((SOLNOTECProperty<T>)owner.Properties[name]).Value;

        /// <summary>
        /// Clears the batches first, so later checks see only what this report produced.
        /// </summary>
        private void report(double celsius)
        {
            batches.Clear();
            device.temperature = celsius;
            device.reported();
        }

        [Fact]
        public void LicensedPageShowsFahrenheitAndThresholdEvents()
        {
            // 25 °C shown in Imperial is 77 °F, above the high threshold of 76, so the event fires
            // as soon as the page starts.
            start(true, "TempScale=Imperial", "stSensorTemperatureHigh=76");
            Assert.Equal(77, prop<double>(DevicePropName.solnotecTemperature));
            Assert.Equal(new[] { "Temperature Above High" }, events);
            Assert.Equal("77°F", prop<string>(DevicePropName.solnotecPromptName));
            Assert.Equal(settings.iconOpen, prop<string>(DevicePropName.solnotecPromptIcon));

            // 20 °C is 68 °F, below 76, so the high row reports crossing back down.
            report(20);
            Assert.Equal(68, prop<double>(DevicePropName.solnotecTemperature));
            Assert.Equal(new[] { "Temperature Above High", "Temperature Below High" }, events);
            // The readings' batch reaches the host as one list.
            Assert.Contains(batches, b => b.Contains(DevicePropName.solnotecTemperature) && b.Contains(DeviceKeyTable.solnotecDetails));
        }

        [Fact]
        public void UnlicensedPageDoesNotUpdate()
        {
            start(false, "TempScale=Imperial", "stSensorTemperatureHigh=76");
            report(30);
            // The temperature stays at the device's starting 25, with not even the Imperial
            // conversion applied, and the details stay empty.
            Assert.Equal(25, prop<double>(DevicePropName.solnotecTemperature));
            Assert.Equal(string.Empty, prop<string>(DeviceKeyTable.solnotecDetails));
            Assert.Empty(events);
            Assert.Empty(batches);
        }

        [Fact]
        public void LowRowFiresBelowItsThreshold()
        {
            // The low threshold is 22: the starting 25 °C fires nothing, and 20 falls below it.
            start(true, "TempScale=Metric", "stSensorTemperatureLow=22");
            Assert.Empty(events);
            report(20);
            Assert.Equal(new[] { "Temperature Below Low" }, events);
        }

        [Fact]
        public void StartedDisabledShowsDisabledPageUntilToggledOn()
        {
            start(true, "TempScale=Metric", "stSensorTemperatureHigh=24", "attrEnabled=false");
            Assert.False(prop<bool>(DevicePropName.solnotecEnabled));
            Assert.DoesNotContain("<textList", prop<string>(DevicePropName.solnotecHomeFeedback));
            Assert.Equal(CPLLCUIConst.solnotecDeviceDisabled, prop<string>(DevicePropName.solnotecPromptFeedback));
            report(26);
            // Even though 26 is above the high threshold of 24, the only event recorded is "Device
            // Disabled".
            Assert.Equal(new[] { "Device Disabled" }, events);

            // The toggle action takes no argument, so null is passed.
            owner.Actions[DeviceAction.enableToggle](null);
            Assert.True(prop<bool>(DevicePropName.solnotecEnabled));
            Assert.Contains("<textList", prop<string>(DevicePropName.solnotecHomeFeedback));
            // Enabling adds only "Device Enabled"; no threshold event follows for the 26 reading.
            Assert.Equal(new[] { "Device Disabled", "Device Enabled" }, events);
        }

        [Fact]
        public void PinEntryUnlocksAndTimerLocksAgain()
        {
            // A half-second lock time lets the relock be seen quickly.
            settings.pinSeconds = 0.5;
            start(true, "attrPinCode=1234");
            Assert.True(prop<bool>(DevicePropName.solnotecPinLocked));
            Assert.Contains("<pin", prop<string>(DevicePropName.solnotecHomeFeedback));

            // A wrong PIN keeps the page locked and records no event.
            owner.Actions[DeviceAction.pinEntry]("9999");
            Assert.True(prop<bool>(DevicePropName.solnotecPinLocked));
            owner.Actions[DeviceAction.pinEntry]("1234");
            Assert.False(prop<bool>(DevicePropName.solnotecPinLocked));

            // Polls for up to 5 s for the timer to lock the page again.
            var clock = Stopwatch.StartNew();
            while (!prop<bool>(DevicePropName.solnotecPinLocked) && clock.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            Assert.True(prop<bool>(DevicePropName.solnotecPinLocked));
            Assert.Equal(new[] { "PIN Unlocked", "PIN Locked" }, events);
        }

        [Fact]
        public void ResetButtonResetsThePowerMeter()
        {
            int resets = 0;
            // The meter starts with energy 5 and its own reset callback, which counts presses.
            device.powerMeter = new SOLNOTECPowerMeter { canResetEnergy = true, hasEnergy = true, energyReported = true, energy = 5, onResetEnergy = () => resets++ };
            start(true);
            // Single fails the test unless exactly one action ends in Press, the reset button.
            string press = owner.Actions.Keys.Single(k => k.EndsWith("Press"));

            owner.Actions[press](null);
            Assert.Equal(1, resets);

            // Without the meter's own reset the device's count is reset.
            device.powerMeter.onResetEnergy = null;
            owner.Actions[press](null);
            Assert.Equal(0, device.powerMeter.energy);

            // While the device is away the button does nothing.
            device.powerMeter.energy = 5;
            // The device is marked unavailable and reported before the press.
            device.isAvailable = false;
            device.reported();
            owner.Actions[press](null);
            Assert.Equal(5, device.powerMeter.energy);
        }

        [Fact]
        public void EventsOffLeaveNoTriggers()
        {
            // With events off, no triggers are registered, and nothing fires even though 25 is
            // above 20.
            settings.hasEvents = false;
            start(true, "TempScale=Metric", "stSensorTemperatureHigh=20");
            Assert.Empty(owner.Events);
            Assert.Empty(events);
        }

        [Fact]
        public void UnavailableDeviceGivesNoFieldLines()
        {
            // With the device unavailable from the start, the page shows the programming prompt
            // and an empty details field.
            device.isAvailable = false;
            start(true);
            Assert.Equal(string.Empty, prop<string>(DeviceKeyTable.solnotecDetails));
            Assert.Equal(CPLLCUIConst.solnotecProgramming, prop<string>(DevicePropName.solnotecPromptName));
            Assert.False(prop<bool>(DevicePropName.solnotecOnline));
        }
    }
}
