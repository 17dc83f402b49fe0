/*
 * A button on the page: its text, icon and enabled state as properties, a press action that calls
 * onButtonPressed while enabled.
 */
using System;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButton : SOLNOTECExtensionUIBase
    {
        public Action onButtonPressed;

        public CPLLCSDKUIXButton Value { get; }

        private readonly string key;
        private bool enabled;

        /// <summary>
        /// key names the button's properties, action and event; null takes "solnotecButton" and the order.
        /// </summary>
        public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string key, int order, CPLLCSDKUIXButton value) : base(owner, order)
        {
            this.key = key ?? $"solnotecButton{order}";
            Value = value;
        }

        public string pressAction => key + "Press";

        public void establishProperties()
        {
            newProperty(key + "Text", Value.text, Value.uiText);
            newProperty(key + "Icon", Value.icon, Value.uiText);
            newProperty(key + "Enabled", enabled, Value.uiText);
        }

        public void establishActions()
        {
            if (Value.hasAction)
                owner.Actions[pressAction] = _ => press();
        }

        /// <summary>
        /// The button has no event of its own.
        /// </summary>
        public void establishEvents()
        {
        }

        public string createUI(int indent)
        {
            return CPLLCSDKUIX.line(indent, $"<button order=\"{order}\" text=\"{CPLLCSDKUIX.attr(Value.uiText)}\" textProperty=\"{key}Text\" iconProperty=\"{key}Icon\" enabledProperty=\"{key}Enabled\" action=\"{pressAction}\"/>");
        }

        /// <summary>
        /// Disabled until the first update says whether the device is there.
        /// </summary>
        public void initializeUI()
        {
            updateUI(Value.text, Value.icon, Value.active, false);
        }

        public void updateUI(string text, string icon, bool active, bool enabled)
        {
            Value.text = text;
            Value.icon = icon;
            Value.active = active;
            this.enabled = active && enabled;
            setProperty(key + "Text", text);
            setProperty(key + "Icon", icon);
            setProperty(key + "Enabled", this.enabled);
        }

        private void press()
        {
            trace($"{key} pressed, enabled {enabled}");

            if (!enabled)
                return;

            onButtonPressed?.Invoke();
        }
    }
}
