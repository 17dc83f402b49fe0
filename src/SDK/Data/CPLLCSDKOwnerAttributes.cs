/*
 * The owner's attribute set: the configuration items a page offers the host, and the values the
 * host applied to them, read back by key (the default where none was applied, "" for an unknown key).
 */
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.Models.EntityModel;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Data
{
    public class CPLLCSDKOwnerAttributes
    {
        public List<ConfigurationItem> items = new List<ConfigurationItem>();

        /// <summary>
        /// clear starts a new set; the host keeps the list it was given.
        /// </summary>
        public void begin(bool clear)
        {
            if (clear)
                items = new List<ConfigurationItem>();
        }

        private void add(string key, string title, string units, string kind, string deflt)
        {
            items.Add(new ConfigurationItem { Key = key, Title = title, Units = units, Kind = kind, Default = deflt });
        }

        public void addControlsTitle(string title)
        {
            add(DeviceAttr.OpenCloseNotify.coverType, "Title", string.Empty, "string", title);
        }

        public void addControlsOpen(string icon, string text, string ui, string uiFeedback)
        {
            add(DeviceAttr.OpenCloseNotify.iconOpen, text + " Icon", string.Empty, "icon", icon);
            add(DeviceAttr.OpenCloseNotify.uiOpen, text + " Text", string.Empty, "string", ui);
            add(DeviceAttr.OpenCloseNotify.uiOpenFeedback, text + " Feedback", string.Empty, "string", uiFeedback);
        }

        public void addControlsClose(string icon, string text, string ui, string uiFeedback)
        {
            add(DeviceAttr.OpenCloseNotify.iconClose, text + " Icon", string.Empty, "icon", icon);
            add(DeviceAttr.OpenCloseNotify.uiClose, text + " Text", string.Empty, "string", ui);
            add(DeviceAttr.OpenCloseNotify.uiCloseFeedback, text + " Feedback", string.Empty, "string", uiFeedback);
        }

        /// <summary>
        /// The display units: metric or imperial, defaulting by the first argument.
        /// </summary>
        public void addTempScale(bool metric, string title)
        {
            add(DevicePropName.solnotecTempScale, title, string.Empty, "scale",
                metric ? DisplayScale.solnotecLengthTemperatureMetric : DisplayScale.solnotecLengthTemperatureImperial);
        }

        public void addString(string key, string title, string units, string deflt, bool numeric, bool secret)
        {
            add(key, title, units, secret ? "password" : numeric ? "number" : "string", deflt);
        }

        public string getString(string key)
        {
            ConfigurationItem item = items.FirstOrDefault(i => i.Key == key);
            return item?.Value ?? item?.Default ?? string.Empty;
        }
    }
}
