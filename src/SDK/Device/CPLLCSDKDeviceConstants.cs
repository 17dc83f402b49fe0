/*
 * The names the device pages share with the host: attribute keys, property names, event and action
 * ids, page texts, unit names and the display-scale values.
 */
namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Keys of the configuration items a page offers the host; the OpenCloseNotify keys are those
    /// the attribute set's addControlsTitle, addControlsOpen and addControlsClose give their items.
    /// </summary>
    public static class DeviceAttr
    {
        public const string screen = "attrScreen";
        public const string enabled = "attrEnabled";
        public const string pinCode = "attrPinCode";

        public static class OpenCloseNotify
        {
            /// <summary>
            /// Used as the key of the title item that addControlsTitle adds.
            /// </summary>
            public const string coverType = "attrCoverType";
            public const string iconOpen = "attrIconOpen";
            public const string uiOpen = "attrUiOpen";
            public const string uiOpenFeedback = "attrUiOpenFeedback";
            public const string iconClose = "attrIconClose";
            public const string uiClose = "attrUiClose";
            public const string uiCloseFeedback = "attrUiCloseFeedback";
        }
    }

    public static class DevicePropName
    {
        public const string solnotecOnline = "Online";
        /// <summary>
        /// Also the key of the item addTempScale adds, which is why the sensor page example's
        /// set:TempScale=Imperial finds it.
        /// </summary>
        public const string solnotecTempScale = "TempScale";
        public const string solnotecTemperature = "Temperature";
        public const string solnotecHumidity = "Humidity";
        public const string solnotecFlowRate = "FlowRate";
        public const string solnotecWaterUsageToday = "WaterUsageToday";
        public const string solnotecState = "State";
        /// <summary>
        /// This and PromptFeedback are the properties establishPropertiesUI adds; the four names
        /// below are those establishPropertiesMain adds, each stored in the owner's Properties
        /// under its own name.
        /// </summary>
        public const string solnotecHomeFeedback = "HomeFeedback";
        public const string solnotecPromptFeedback = "PromptFeedback";
        public const string solnotecHomeIcon = "HomeIcon";
        public const string solnotecHomeName = "HomeName";
        public const string solnotecPromptIcon = "PromptIcon";
        public const string solnotecPromptName = "PromptName";
        public const string solnotecGroupStateControls = "GroupStateControls";
        public const string solnotecEnabled = "Enabled";
        public const string solnotecPinLocked = "PinLocked";
        public const string solnotecBattery = "Battery";
    }

    public static class DeviceKeyTable
    {
        public const string solnotecDetails = "Details";
        public const string solnotecFlowRate = "Flow Rate";
    }

    public static class DeviceKey
    {
        public const string solnotecSensor = "Sensor";
    }

    /// <summary>
    /// Events come in opposite pairs: close and open, disabled and enabled, PIN unlocked and
    /// locked, battery low and OK.
    /// </summary>
    public static class DeviceEvent
    {
        public const string StateClose = "ceSensorStateClose";
        public const string StateOpen = "ceSensorStateOpen";
        public const string Disabled = "ceDeviceDisabled";
        public const string Enabled = "ceDeviceEnabled";
        public const string PinUnlocked = "cePinUnlocked";
        public const string PinLocked = "cePinLocked";
        public const string BatteryLow = "ceBatteryLow";
        public const string BatteryOk = "ceBatteryOk";
    }

    public static class DeviceAction
    {
        public const string enableToggle = "solnotecEnableToggle";
        public const string pinEntry = "solnotecPinEntry";
    }

    public static class DeviceDriverConfigure
    {
        public const string UIIconInitialize = "icInitialize";
    }

    public static class CPLLCUIConst
    {
        public const string solnotecButtonReset = "Reset Energy";
        public const string solnotecDisplay = "Display";
        public const string solnotecDeviceDisabled = "Device Disabled";
        public const string solnotecProgramming = "Programming";
        public const string solnotecCheck = "Check";
        /// <summary>
        /// The text ceGetNotFound returns for a sensor page whose temperature and humidity are not
        /// reported.
        /// </summary>
        public const string solnotecNotFound = "No Readings";
    }

    /// <summary>
    /// Compared exactly by the settings' isCelsius: Metric means Celsius, Imperial means
    /// Fahrenheit, and any other text, metric in lower case among them, keeps the device's own
    /// scale. addTempScale defaults the item to one of these two.
    /// </summary>
    public static class DisplayScale
    {
        public const string solnotecLengthTemperatureImperial = "Imperial";
        public const string solnotecLengthTemperatureMetric = "Metric";
    }

    public static class SOLNOTECEnums
    {
        public const string USER_INTERACTION_STATE_Close = "Close";
        public const string TEMPERATURE_SCALE_Celsius = "C";
        public const string TEMPERATURE_SCALE_Fahrenheit = "F";
    }

    public static class CarbonDioxideConst
    {
        public const string NameCarbonDioxide = "CarbonDioxide";
        public const string CarbonDioxideUnits = "ppm";
    }

    public static class RadonConst
    {
        public const string NameRadon = "Radon";
        public const string RadonUnits = "Bq/m3";
    }

    public static class Pm10Const
    {
        public const string NamePm10 = "Pm10";
        public const string Pm10Units = "ug/m3";
    }

    /// <summary>
    /// Pm2p5 and Pm10 share the same unit text.
    /// </summary>
    public static class Pm2p5Const
    {
        public const string NamePm2p5 = "Pm2p5";
        public const string Pm2p5Units = "ug/m3";
    }

    public static class PowerConst
    {
        public const string PowerUnits = "W";
    }
}
