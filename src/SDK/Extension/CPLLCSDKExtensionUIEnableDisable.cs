/*
 * The page's enabled switch: an attribute (its starting state), a property, a toggle action and a
 * disabled/enabled change event. onValueChanged hears each toggle.
 */
using System;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Holds the page's on/off state and keeps the owner's isEnabled, the enabled property and the
    /// disabled/enabled event in step with it, both when the attribute is read back and when the
    /// toggle action runs. State starts true, so the property begins enabled until the attribute
    /// says otherwise.
    /// </summary>
    public class CPLLCSDKExtensionUIEnableDisable : SOLNOTECExtensionUIBase
    {
        public Action<bool> onValueChanged;

        public bool State { get; private set; } = true;

        private readonly string title;
        private SOLNOTECChangeEvent disabledEvent;

        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string title, int order) : base(owner, order)
        {
            this.title = title;
        }

        public void establishAttributes()
        {
            owner._Base.addString(DeviceAttr.enabled, title, string.Empty, "true", false, false);
        }

        /// <summary>
        /// Anything but "false" leaves the page enabled; the property and the change event follow.
        /// </summary>
        public void retrieveAttributes()
        {
            // Trimming and the case-insensitive compare mean " FALSE " disables the page, while
            // "no" or "" leaves it enabled.
            State = !string.Equals(owner._Base.getString(DeviceAttr.enabled).Trim(), "false", StringComparison.OrdinalIgnoreCase);
            owner.isEnabled = State;
            trace($"State {State}");
            setProperty(DevicePropName.solnotecEnabled, State);
            // The event is null until establishEvents builds it, and stays null when the settings
            // have no events; passing !State makes a false state raise Disabled.
            disabledEvent?.Update(!State);
        }

        public void establishProperties()
        {
            newProperty(DevicePropName.solnotecEnabled, State, title);
        }

        public void establishActions()
        {
            owner.Actions[DeviceAction.enableToggle] = _ => toggle();
        }

        public void establishEvents()
        {
            disabledEvent = changeEvent(DeviceEvent.Disabled, CPLLCUIConst.solnotecDeviceDisabled, DeviceEvent.Enabled, "Device Enabled");
        }

        public void initializeUI()
        {
            setProperty(DevicePropName.solnotecEnabled, State);
        }

        private void toggle()
        {
            State = !State;
            owner.isEnabled = State;
            trace($"toggle {State}");
            setProperty(DevicePropName.solnotecEnabled, State);
            disabledEvent?.Update(!State);
            // Only a toggle reaches onValueChanged; reading the attribute back does not.
            onValueChanged?.Invoke(State);
        }
    }
}
