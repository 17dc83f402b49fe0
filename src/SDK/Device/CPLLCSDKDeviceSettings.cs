/*
 * A device page's settings. The page and its extensions read them and write back what the host's
 * attributes change (display scale, title, open/close texts and icons, PIN, where the page shows).
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceSettings
    {
        public bool isTesting;
        public bool hasEnableDisable = true;
        /// <summary>
        /// The title of the enabled switch's attribute.
        /// </summary>
        public string enableDisableDevice = "Enabled";
        public bool hasUi = true;
        public bool promptFields = true;
        public bool hasEvents = true;
        public bool hasHome = true;
        public bool hasRoom = true;
        public bool hasTileOnly;
        public bool hasPin;
        /// <summary>
        /// How long a PIN entry keeps the page unlocked.
        /// </summary>
        public double pinSeconds = 300;
        public string tempScale;
        public string uiTitle = "Sensor";
        public string coverType = "Sensor";
        public string textOpen = "Open";
        public string textClose = "Closed";
        public string iconOpen = "icSensor";
        public string uiOpen = string.Empty;
        public string uiOpenFeedback = string.Empty;
        public string iconClose = "icSensorClosed";
        public string uiClose = string.Empty;
        public string uiCloseFeedback = string.Empty;

        /// <summary>
        /// The metric scale wants Celsius, the imperial one Fahrenheit; any other keeps the device's own.
        /// </summary>
        public bool isCelsius(bool deviceDefault)
        {
            if (tempScale == DisplayScale.solnotecLengthTemperatureMetric)
                return true;
            if (tempScale == DisplayScale.solnotecLengthTemperatureImperial)
                return false;
            return deviceDefault;
        }
    }
}
