/*
 * The device's battery on its page: a property, a line in the field list and a low-battery change
 * event (begin when the level drops to lowLevel or below, end when it rises above).
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Carries the battery reading from the device to the page: one call adds the battery property,
    /// another builds (or rebuilds) the low/OK event pair, and each refresh copies a new reading
    /// into both. The property must exist before RefreshBatteryState runs, since that method reads
    /// it by cast rather than adding it. The change event copies the console and exception handlers
    /// when it is built, so those setters should run before ToggleChangeEvent.
    /// </summary>
    public class StatusControl
    {
        /// <summary>
        /// Inclusive threshold: a reading of 20 counts as low, 20.5 does not.
        /// </summary>
        private const double lowLevel = 20;

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECSensorDevice device;
        private Action<string> onConsole;
        private Action<string, Exception> onException;
        private SOLNOTECChangeEvent lowEvent;

        public StatusControl(ICPLLCOwner owner, SOLNOTECSensorDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        public Action<string, Exception> ExceptionHandler
        {
            set { onException = value; }
        }

        public void SetConsoleHandler(Action<string> handler)
        {
            onConsole = handler;
        }

        public void EnsureBatteryProperties()
        {
            // Adds the property only once; a repeated call keeps the existing property and its
            // value.
            if (device.hasBattery && !owner.Properties.ContainsKey(DevicePropName.solnotecBattery))
                owner.Properties[DevicePropName.solnotecBattery] = new SOLNOTECProperty<double>(owner, DevicePropName.solnotecBattery, null, null, null, null, true, false, false, null, null, null, null, "Battery")
                {
                    Value = device.battery
                };
        }

        public void ToggleChangeEvent(bool on)
        {
            SOLNOTECEvent.Remove(owner, DeviceEvent.BatteryLow);
            SOLNOTECEvent.Remove(owner, DeviceEvent.BatteryOk);

            // A fresh event starts with its state false, so a first reading above 20 raises
            // nothing, while one of 15 raises BatteryLow.
            lowEvent = on && device.hasBattery
                ? new SOLNOTECChangeEvent(owner, DeviceEvent.BatteryLow, "Battery Low", DeviceEvent.BatteryOk, "Battery OK") { onConsole = onConsole, onException = onException }
                : null;
        }

        /// <summary>
        /// Does nothing while inactive (device unavailable or page disabled) or with no battery reading.
        /// </summary>
        public void RefreshBatteryState(bool active)
        {
            if (!active || !device.hasBattery || !device.batteryReported)
                return;

            onConsole?.Invoke($"StatusControl battery {device.battery}");

            var prop = (SOLNOTECProperty<double>)owner.Properties[DevicePropName.solnotecBattery];
            // Assigning only on a difference keeps an unchanged reading from reaching the change
            // tracker.
            if (prop.Value != device.battery)
                prop.Value = device.battery;

            lowEvent?.Update(device.battery <= lowLevel);
        }

        public string GetBatteryDescription()
        {
            if (!device.hasBattery || !device.batteryReported)
                return null;

            // 15 gives "Battery 15% Low", 80 gives "Battery 80%".
            return $"Battery {device.battery}%" + (device.battery <= lowLevel ? " Low" : string.Empty);
        }
    }
}
