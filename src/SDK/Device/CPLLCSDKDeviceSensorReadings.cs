/*
 * Presents one sensor device's readings on a touch-panel page and turns per-reading thresholds
 * into paired begin/end events. The host drives it in stages: Link wires the UI extensions,
 * establishAttributes and RetrieveAttributes offer and read back the thresholds and display scale,
 * establishProperties, establishActions and establishEvents register what the panel binds to, and
 * update refreshes everything from the device. A lazily built table of SensorRow entries ties each
 * thresholded reading to its value source, configuration key, event ids and change trigger. The
 * settings object is shared state: tempScale picks the temperature, pressure and volume units,
 * while hasPin and the open/close texts are rewritten from attributes and PIN events.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceSensorReadings : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        public const string stTemperature = "stSensorTemperature";
        public const string stHumidity = "stSensorHumidity";
        public const string stState = "stSensorState";
        public const string ceStateOn = "ceSensorStateOn";
        public const string ceStateOff = "ceSensorStateOff";

        public const string ioPowerRunning = "powerRunning";
        /// <summary>
        /// Each Above/Below pair here is the begin and end event id of one row in ceGetSensorRows.
        /// The row's trigger is given true while the reading is past its threshold.
        /// </summary>
        public const string cePowerAbove = "ceSensorPowerAboveRunning";
        public const string cePowerBelow = "ceSensorPowerBelowRunning";

        public const string ioCo2High = "co2High";
        public const string ceCo2Above = "ceSensorCo2AboveHigh";
        public const string ceCo2Below = "ceSensorCo2BelowHigh";

        public const string ioRadonHigh = "radonHigh";
        public const string ceRadonAbove = "ceSensorRadonAboveHigh";
        public const string ceRadonBelow = "ceSensorRadonBelowHigh";

        public const string ioPm25High = "pm25High";
        public const string cePm25Above = "ceSensorPm25AboveHigh";
        public const string cePm25Below = "ceSensorPm25BelowHigh";

        public const string ioFlowRunning = "flowRunning";
        public const string ceFlowAbove = "ceSensorFlowAboveRunning";
        public const string ceFlowBelow = "ceSensorFlowBelowRunning";

        public const string ioUsageHigh = "usageHigh";
        public const string ceUsageAbove = "ceSensorUsageAboveHigh";
        public const string ceUsageBelow = "ceSensorUsageBelowHigh";

        /// <summary>
        /// These two keys serve as the attribute names of the flow and usage thresholds, not as
        /// display names.
        /// </summary>
        public const string stFlowRate = "stSensorFlowRate";
        public const string stUsageToday = "stSensorUsageToday";

        /// <summary>
        /// One thresholded reading. The delegates read the device when invoked, not when the row is
        /// built. Threshold and ChangeTrigger are the only fields rewritten after construction, by
        /// RetrieveAttributes and establishEvents.
        /// </summary>
        private sealed class SensorRow
        {
            public string ReadingKey;
            public string Title;
            public string Unit;
            /// <summary>
            /// When true the trigger is driven by reading &lt; threshold instead of reading &gt;
            /// threshold. That is why the Low rows put their "BelowLow" id in the Above slot.
            /// </summary>
            public bool InvertCompare;
            /// <summary>
            /// Always tested before IsReportedSource and ValueSource, because those two dereference
            /// airQuality, powerMeter or waterMeter without a null check.
            /// </summary>
            public Func<bool> HasSource;
            public Func<bool> IsReportedSource;
            public Func<double> ValueSource;
            public string AboveEventName;
            public string AboveFeedbackText;
            public string BelowEventName;
            public string BelowFeedbackText;
            /// <summary>
            /// Null when the row has no source or its attribute is blank or unparsable. Such rows
            /// are skipped by ceUpdateEvents.
            /// </summary>
            public double? Threshold;
            /// <summary>
            /// Null until establishEvents creates it. It stays null when settings.hasEvents is
            /// false.
            /// </summary>
            public SOLNOTECChangeEvent ChangeTrigger;
        }

        /// <summary>
        /// Built on the first call to ceGetSensorRows and reused, so thresholds and triggers stored
        /// on the rows persist between calls.
        /// </summary>
        private List<SensorRow> _sensorSlots;

        /// <summary>
        /// Any value other than none turns on the open/close state handling: state text, state
        /// property and the StateClose/StateOpen event pair, all gated by ceIsStateKind.
        /// </summary>
        public SOLNOTECSensorKind Kind { get; private set; }
        private ICPLLCOwner _owner;
        private CPLLCSDKDeviceSettings _settings;
        private SOLNOTEC.BaseClass.SOLNOTECSensorDevice _device;

        private CPLLCSDKExtensionUIScreen ExtUIScreen;
        private CPLLCSDKExtensionUIEnableDisable ExtUIEnable;
        private CPLLCSDKExtensionUIPinCode ExtUIPinCode;
        private CPLLCSDKExtensionUITextList ExtUIFields;
        private CPLLCSDKExtensionUIButton ExtUIResetButton;
        private SOLNOTECChangeEvent EvStateOn;
        private Action<string> _onConsole;
        /// <summary>
        /// Supplies the battery properties and the battery line in the field list. Its change event
        /// is switched on or off with settings.hasEvents.
        /// </summary>
        private StatusControl _extras;

        public Action<string, Exception> onException;

        /// <summary>
        /// The getter returns null whenever an owner is set and is not testing, so every
        /// onConsole?.Invoke in this class is silent outside testing. With no owner, the stored
        /// handler is returned.
        /// </summary>
        public Action<string> onConsole
        {
            get
            {
                if (!(_owner?.isTesting ?? true))
                    return null;

                return _onConsole;
            }
            set
            {
                _onConsole = value;
            }
        }

        /// <summary>
        /// Invoked inside the beginExtension/endExtension bracket, after the threshold attributes.
        /// Anything it adds is committed together with them.
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// The enable/disable extension exists only when the settings ask for it, so ExtUIEnable
        /// may stay null, and every caller treats a null switch as enabled. The reset button is
        /// built only for a power meter that reports it can reset energy. Settings are read from
        /// the owner, so owner and its Settings are required.
        /// </summary>
        public CPLLCSDKDeviceSensorReadings(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECSensorDevice device, SOLNOTECSensorKind kind = SOLNOTECSensorKind.none)
        {
            try
            {
                Kind = kind;
                _device = device;
                _owner = owner;
                _settings = owner.Settings;

                if (_settings.hasEnableDisable)
                    ExtUIEnable = new CPLLCSDKExtensionUIEnableDisable(_owner, _settings.enableDisableDevice, 0);

                ExtUIScreen = new CPLLCSDKExtensionUIScreen(_owner, _device, _settings, 10);

                ExtUIPinCode = new CPLLCSDKExtensionUIPinCode(_owner, _device, _settings, 20);

                ExtUIFields = new CPLLCSDKExtensionUITextList(_owner, DeviceKeyTable.solnotecDetails, 100, 40, false, false);

                _extras = new StatusControl(_owner, _device);

                if (_device.powerMeter != null && _device.powerMeter.canResetEnergy)
                    ExtUIResetButton = new CPLLCSDKExtensionUIButton(_owner, null, 30, new CPLLCSDKUIXButton
                    {
                        text = CPLLCUIConst.solnotecButtonReset,
                        uiText = CPLLCUIConst.solnotecButtonReset,
                        icon = DeviceDriverConfigure.UIIconInitialize,
                        active = true,
                        hasAction = true,
                        noAttributes = true
                    });
            }
            catch (Exception e)
            {
                onException?.Invoke($"Device: {_device?.Name} constructor", e);
            }
        }

        internal SOLNOTEC.BaseClass.SOLNOTECSensorDevice GetSensor()
        {
            return _device;
        }

        /// <summary>
        /// The row delegates read _device each time they run, so the cached rows follow a replaced
        /// device.
        /// </summary>
        internal void SetSensor(SOLNOTEC.BaseClass.SOLNOTECSensorDevice device)
        {
            _device = device;
        }

        internal ICPLLCOwner GetOwner()
        {
            return _owner;
        }

        internal void SetOwner(ICPLLCOwner owner)
        {
            _owner = owner;
        }

        internal CPLLCSDKDeviceSettings GetSettings()
        {
            return _settings;
        }

        internal void SetSettings(CPLLCSDKDeviceSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Each extension may be null, since three of them are created only conditionally.
        /// </summary>
        public void Dispose()
        {
            ExtUIEnable?.Dispose();
            ExtUIScreen?.Dispose();
            ExtUIPinCode?.Dispose();
            ExtUIFields?.Dispose();
            ExtUIResetButton?.Dispose();
        }

        /// <summary>
        /// Wires console, exception and value handlers into each extension, then builds and fills
        /// the page. With no enable/disable switch the full page is built at once, as if enabled.
        /// The PIN extension is linked before its lock and unlock handlers subscribe.
        /// updateUIInitialize followed by updateUI leaves the page showing current device data once
        /// linking finishes.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke($"Device: {_device.Name} Link {_settings.isTesting} {Kind}");

                if (ExtUIEnable != null)
                {
                    ExtUIEnable.onConsole = _onConsole;
                    ExtUIEnable.onException += onException;
                    ExtUIEnable.onValueChanged += enableDisableUIChange;
                }
                else
                    enableDisableUI(true);

                ExtUIScreen.onConsole = _onConsole;
                ExtUIScreen.onException += onException;

                ExtUIFields.onConsole = _onConsole;
                ExtUIFields.onException = onException;
                ExtUIFields.Link(_settings.isTesting);

                _extras.SetConsoleHandler(_onConsole);
                _extras.ExceptionHandler = onException;

                if (ExtUIResetButton != null)
                {
                    ExtUIResetButton.onConsole = _onConsole;
                    ExtUIResetButton.onException += onException;
                    // A press runs ueResetPressed, which extends the PIN timer and then asks
                    // for an energy reset.
                    ExtUIResetButton.onButtonPressed = ueResetPressed;
                }

                ExtUIPinCode.onConsole = _onConsole;
                ExtUIPinCode.onException += onException;
                ExtUIPinCode.Link(_settings.isTesting);

                ExtUIPinCode.onPinLocked += ueRefreshPinLocked;

                ExtUIPinCode.onPinUnLocked += ueRefreshPinUnLocked;

                updateUIInitialize();

                updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke($"Device: {_device.Name} Link", e);
            }
        }

        /// <summary>
        /// Online is true only when licensed and the device is available. For example, state true
        /// with isAvailable false gives false. The Online property must already exist, as created
        /// by establishProperties.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke($"{DeviceKey.solnotecSensor} {_device.Name} licenseStateChanged {state}");

            ((SOLNOTECProperty<bool>)_owner.Properties[DevicePropName.solnotecOnline]).Value = state && _device.isAvailable;
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($"Device: {_device.Name} establishAttributes {_owner.isTesting}");

                // Everything added between here and endExtension forms one attribute set.
                // endExtension hands it to func.
                _owner.beginExtension(true, false);

                ExtUIScreen.establishAttributes();

                ExtUIPinCode.establishAttributes();

                ExtUIEnable?.establishAttributes();

                // Title and open/close controls are offered only with UI prompt fields. State
                // kinds get both close and open entries. Other kinds get only an open entry,
                // labelled with the display text and empty UI strings.
                if(_settings.hasUi && _settings.promptFields)
                {
                    _owner._Base.addControlsTitle(_settings.uiTitle);

                    if (ceIsStateKind())
                    {
                        _owner._Base.addControlsClose(_settings.iconClose, _settings.textClose, _settings.uiClose, _settings.uiCloseFeedback);
                        _owner._Base.addControlsOpen(_settings.iconOpen, _settings.textOpen, _settings.uiOpen, _settings.uiOpenFeedback);
                    }
                    else
                        _owner._Base.addControlsOpen(_settings.iconOpen, CPLLCUIConst.solnotecDisplay, string.Empty, string.Empty);
                }

                // The display-units attribute is offered whenever any reading converted by
                // tempScale is present: temperature, pressure or a water meter.
                if (_device.hasTemperature || _device.hasPressure || ceHasWaterMeter())
                    _owner._Base.addTempScale(false, "Display Units");

                // One threshold string per row with a source, keyed by ReadingKey.
                // RetrieveAttributes reads it back under the same key.
                foreach (var slot in ceGetSensorRows().Where(d => d.HasSource()))
                    _owner._Base.addString(slot.ReadingKey, slot.Title, slot.Unit, string.Empty, false, false);

                addAttributes?.Invoke();

                _owner.endExtension(func);
            }
            catch (Exception e)
            {
                onException?.Invoke($"Device: {_device.Name} establishAttributes exception", e);
            }
        }

        /// <summary>
        /// The PIN is read first so hasPin is current before enableDisableUI builds the header with
        /// it. Thresholds and the display scale are then reloaded, triggers reset, and update
        /// re-evaluates everything with the new values.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"Device: {_device.Name} RetrieveAttributes");

            ExtUIPinCode?.retrieveAttributes();

            _settings.hasPin = ExtUIPinCode?.hasPinCode ?? false;

            ExtUIScreen?.retrieveAttributes();

            ExtUIEnable?.retrieveAttributes();

            // A missing switch counts as enabled.
            enableDisableUI(ExtUIEnable?.State ?? true);

            if (_settings.hasUi && _settings.promptFields)
                ceGetCoverType();

            // Read before update so temperature, pressure and volume conversions, and the
            // threshold comparisons that use them, follow the new scale.
            _settings.tempScale = _owner._Base.getString(DevicePropName.solnotecTempScale);

            foreach (SensorRow slot in ceGetSensorRows())
            {
                // A row without a source gets null even if a value is stored under its key, which
                // keeps it out of ceUpdateEvents.
                slot.Threshold = slot.HasSource() ? ceGetDouble(_owner._Base.getString(slot.ReadingKey)) : null;
                // Triggers are reset after their thresholds reload, and the state trigger next,
                // before update feeds them again.
                slot.ChangeTrigger?.Reset();
            }

            EvStateOn?.Reset();

            // Null thresholds appear as empty items in this joined line.
            onConsole?.Invoke($"Device: {_device.Name} RetrieveAttributes {_settings.tempScale} "
                + $"{string.Join(" ", ceGetSensorRows().Select(d => d.Threshold))}");

            update();
        }

        /// <summary>
        /// A non-blank cover type replaces both the page title and the cover type. Only the open
        /// icon applies to every kind. The open/close texts, feedback and close icon are read only
        /// for state kinds.
        /// </summary>
        private void ceGetCoverType()
        {
            onConsole?.Invoke($"Device: {_device.Name} ceGetCoverType");

            string coverType = _owner._Base.getString(DeviceAttr.OpenCloseNotify.coverType);

            if (!string.IsNullOrWhiteSpace(coverType))
            {
                _settings.uiTitle = coverType;
                _settings.coverType = coverType;
            }

            _settings.iconOpen = ceGetAttrString(DeviceAttr.OpenCloseNotify.iconOpen, _settings.iconOpen);

            if (!ceIsStateKind())
                return;

            _settings.uiOpen = ceGetAttrString(DeviceAttr.OpenCloseNotify.uiOpen, _settings.uiOpen);
            _settings.uiOpenFeedback = ceGetAttrString(DeviceAttr.OpenCloseNotify.uiOpenFeedback, _settings.uiOpenFeedback);
            _settings.iconClose = ceGetAttrString(DeviceAttr.OpenCloseNotify.iconClose, _settings.iconClose);
            _settings.uiClose = ceGetAttrString(DeviceAttr.OpenCloseNotify.uiClose, _settings.uiClose);
            _settings.uiCloseFeedback = ceGetAttrString(DeviceAttr.OpenCloseNotify.uiCloseFeedback, _settings.uiCloseFeedback);
        }

        /// <summary>
        /// A blank or whitespace-only attribute keeps the current setting. Otherwise the trimmed
        /// value wins, so "  Garage " becomes "Garage".
        /// </summary>
        private string ceGetAttrString(string attrName, string deft)
        {
            onConsole?.Invoke($"Device: {_device.Name} Attribute {attrName}");

            string s = _owner._Base.getString(attrName);
            return !string.IsNullOrWhiteSpace(s) ? s.Trim() : deft;
        }

        /// <summary>
        /// Builds the ten thresholded rows once, in this order: temperature high and low, humidity
        /// high and low, power, CO2, radon, PM2.5, flow, usage today. Temperature and water values
        /// pass through the same conversions used for display, so thresholds are compared in the
        /// displayed unit. For a Celsius device shown in Fahrenheit, a reading of 25 becomes 77
        /// before it meets the threshold.
        /// </summary>
        private List<SensorRow> ceGetSensorRows()
        {
            if (_sensorSlots != null)
                return _sensorSlots;

            _sensorSlots = new List<SensorRow>
            {
                new SensorRow
                {
                    // The compare is strict. With a threshold of 80, a converted reading of 82
                    // sends true and a reading of exactly 80 sends false.
                    ReadingKey = "stSensorTemperatureHigh", Title = "Temperature High", Unit = "TemperatureUnits",
                    HasSource = () => _device.hasTemperature,
                    IsReportedSource = () => _device.temperatureReported,
                    ValueSource = () => ceConvertTemperature(_device.temperature),
                    AboveEventName = "ceSensorTemperatureAboveHigh", AboveFeedbackText = "Temperature Above High",
                    BelowEventName = "ceSensorTemperatureBelowHigh", BelowFeedbackText = "Temperature Below High"
                },
                new SensorRow
                {
                    ReadingKey = "stSensorTemperatureLow", Title = "Temperature Low", Unit = "TemperatureUnits",
                    HasSource = () => _device.hasTemperature,
                    IsReportedSource = () => _device.temperatureReported,
                    ValueSource = () => ceConvertTemperature(_device.temperature),
                    InvertCompare = true,
                    AboveEventName = "ceSensorTemperatureBelowLow", AboveFeedbackText = "Temperature Below Low",
                    BelowEventName = "ceSensorTemperatureAboveLow", BelowFeedbackText = "Temperature Above Low"
                },
                new SensorRow
                {
                    ReadingKey = "stSensorHumidityHigh", Title = "Humidity High", Unit = "HumidityUnits",
                    HasSource = () => _device.hasHumidity,
                    IsReportedSource = () => _device.humidityReported,
                    ValueSource = () => _device.humidity,
                    AboveEventName = "ceSensorHumidityAboveHigh", AboveFeedbackText = "Humidity Above High",
                    BelowEventName = "ceSensorHumidityBelowHigh", BelowFeedbackText = "Humidity Below High"
                },
                new SensorRow
                {
                    ReadingKey = "stSensorHumidityLow", Title = "Humidity Low", Unit = "HumidityUnits",
                    HasSource = () => _device.hasHumidity,
                    IsReportedSource = () => _device.humidityReported,
                    ValueSource = () => _device.humidity,
                    InvertCompare = true,
                    AboveEventName = "ceSensorHumidityBelowLow", AboveFeedbackText = "Humidity Below Low",
                    BelowEventName = "ceSensorHumidityAboveLow", BelowFeedbackText = "Humidity Above Low"
                },
                new SensorRow
                {
                    ReadingKey = "stSensorPower", Title = "Power", Unit = "PowerUnits",
                    HasSource = () => _device.powerMeter != null && _device.powerMeter.hasPower,
                    IsReportedSource = () => _device.powerMeter.powerReported,
                    ValueSource = () => _device.powerMeter.power,
                    AboveEventName = cePowerAbove, AboveFeedbackText = "Power Above Threshold",
                    BelowEventName = cePowerBelow, BelowFeedbackText = "Power Below Threshold"
                },
                new SensorRow
                {
                    ReadingKey = "stSensorCo2", Title = "CO2", Unit = "CarbonDioxideUnits",
                    HasSource = () => _device.airQuality != null && _device.airQuality.hasCarbonDioxide,
                    IsReportedSource = () => _device.airQuality.carbonDioxideReported,
                    ValueSource = () => _device.airQuality.carbonDioxide,
                    AboveEventName = ceCo2Above, AboveFeedbackText = "CO2 Above Threshold",
                    BelowEventName = ceCo2Below, BelowFeedbackText = "CO2 Below Threshold"
                },
                new SensorRow
                {
                    ReadingKey = "stSensorRadon", Title = "Radon", Unit = "RadonUnits",
                    HasSource = () => _device.airQuality != null && _device.airQuality.hasRadon,
                    IsReportedSource = () => _device.airQuality.radonReported,
                    ValueSource = () => _device.airQuality.radon,
                    AboveEventName = ceRadonAbove, AboveFeedbackText = "Radon Above Threshold",
                    BelowEventName = ceRadonBelow, BelowFeedbackText = "Radon Below Threshold"
                },
                new SensorRow
                {
                    ReadingKey = "stSensorPm25", Title = "PM2.5", Unit = "Pm25Units",
                    HasSource = () => _device.airQuality != null && _device.airQuality.hasPm2p5,
                    IsReportedSource = () => _device.airQuality.pm2p5Reported,
                    ValueSource = () => _device.airQuality.pm2p5,
                    AboveEventName = cePm25Above, AboveFeedbackText = "PM 2.5 Above Threshold",
                    BelowEventName = cePm25Below, BelowFeedbackText = "PM 2.5 Below Threshold"
                },
                new SensorRow
                {
                    ReadingKey = stFlowRate, Title = "Flow", Unit = "FlowUnits",
                    HasSource = () => _device.waterMeter != null && _device.waterMeter.hasFlowRate,
                    IsReportedSource = () => _device.waterMeter.flowRateReported,
                    ValueSource = () => ceConvertVolume(_device.waterMeter.flowRate),
                    AboveEventName = ceFlowAbove, AboveFeedbackText = "Flow Above Threshold",
                    BelowEventName = ceFlowBelow, BelowFeedbackText = "Flow Below Threshold"
                },
                new SensorRow
                {
                    ReadingKey = stUsageToday, Title = "Usage Today", Unit = "VolumeUnits",
                    HasSource = () => _device.waterMeter != null && _device.waterMeter.hasUsageToday,
                    IsReportedSource = () => _device.waterMeter.usageTodayReported,
                    ValueSource = () => ceConvertVolume(_device.waterMeter.usageToday),
                    AboveEventName = ceUsageAbove, AboveFeedbackText = "Usage Above Threshold",
                    BelowEventName = ceUsageBelow, BelowFeedbackText = "Usage Below Threshold"
                }
            };

            // Later calls return this same list, threshold and trigger fields included.
            return _sensorSlots;
        }

        /// <summary>
        /// Parses with invariant culture and NumberStyles.Float. " 21.5 " gives 21.5, "-3" gives -3
        /// and "1e2" gives 100. "21,5" gives null because thousands separators are not allowed.
        /// Blank input also gives null.
        /// </summary>
        private static double? ceGetDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            double n;
            if (!double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n))
                return null;

            return n;
        }

        /// <summary>
        /// Base UI and main properties come first, then Online, which starts true. Then come the
        /// extension properties. Reading properties are created only for sources present now, with
        /// values converted and rounded as update does: temperature to 1 decimal, flow to 2, usage
        /// to 1. ceUpdateProperty later ignores any name not created here.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke($"Device: {_device.Name} establishProperties");

                _owner.Base.establishPropertiesUI();

                _owner.Base.establishPropertiesMain();

                // Assigned unconditionally, so each call replaces the Online property with a fresh
                // one set to true.
                _owner.Properties[DevicePropName.solnotecOnline] = new SOLNOTECProperty<bool>(_owner, DevicePropName.solnotecOnline, null, null, null, null, false, true, false, null, null, null, null, null)
                {
                    Value = true
                };

                ExtUIEnable?.establishProperties();

                ExtUIPinCode?.establishProperties();

                ExtUIFields.establishProperties();

                ExtUIResetButton?.establishProperties();

                if (_device.hasTemperature)
                    ceEstablishProperty(DevicePropName.solnotecTemperature, "Temperature", getDisplayTemperature());

                if (_device.hasHumidity)
                    ceEstablishProperty(DevicePropName.solnotecHumidity, "Humidity", _device.humidity);

                if (ceHasWaterFlow())
                    ceEstablishProperty(DevicePropName.solnotecFlowRate, DeviceKeyTable.solnotecFlowRate, Math.Round(ceConvertVolume(_device.waterMeter.flowRate), 2));

                if (ceHasWaterUsage())
                    ceEstablishProperty(DevicePropName.solnotecWaterUsageToday, DevicePropName.solnotecWaterUsageToday, Math.Round(ceConvertVolume(_device.waterMeter.usageToday), 1));

                // The state property's description is the friendly name built from the cover type
                // and the close state. Its value is the device's isOn flag.
                if (ceIsStateKind())
                    ceEstablishProperty(DevicePropName.solnotecState, SOLNOTECExtensionUIBase.friendlyName(_settings.coverType, SOLNOTECEnums.USER_INTERACTION_STATE_Close), _device.isOn);

                _extras.EnsureBatteryProperties();
            }
            catch (Exception e)
            {
                onException?.Invoke($"Device: {_device.Name} establishProperties", e);
            }
        }

        /// <summary>
        /// An existing name is left untouched, so on repeated calls the first type, value and
        /// description stay.
        /// </summary>
        private void ceEstablishProperty<T>(string name, string docDesc, T value)
        {
            onConsole?.Invoke($"Device: {_device.Name} ceEstablishProperty {name} {docDesc}");

            if (_owner.Properties.ContainsKey(name))
                return;

            _owner.Properties[name] = new SOLNOTECProperty<T>(_owner, name, null, null, null, null, true, false, false, null, null, null, null, docDesc)
            {
                Value = value
            };
        }

        /// <summary>
        /// Names never established are ignored. The cast needs T to match the type used at
        /// creation: a different T throws InvalidCastException, which update's catch reports. Equal
        /// values skip the setter.
        /// </summary>
        private void ceUpdateProperty<T>(string name, T value)
        {
            onConsole?.Invoke($"{DeviceKey.solnotecSensor} {_device.Name} ceUpdateProperty {name} {value}");

            if (!_owner.Properties.ContainsKey(name))
                return;

            SOLNOTECProperty<T> prop = (SOLNOTECProperty<T>)_owner.Properties[name];

            if (EqualityComparer<T>.Default.Equals(prop.Value, value))
                return;

            prop.Value = value;
        }

        public void establishActions()
        {
            onConsole?.Invoke($"Device: {_device.Name} establishActions");

            ExtUIEnable?.establishActions();

            ExtUIPinCode?.establishActions();

            ExtUIResetButton?.establishActions();
        }

        /// <summary>
        /// Runs only when enabled, or with no switch, and only while the device is available. It
        /// prefers the power meter's own reset callback and falls back to the device's
        /// setResetEnergy. Failures are reported, not thrown.
        /// </summary>
        private void resetEnergy()
        {
            onConsole?.Invoke($"Device: {_device.Name} eResetEnergy {ExtUIEnable?.State ?? true} {_device.isAvailable}");

            if ((ExtUIEnable?.State ?? true) && _device.isAvailable)
            {
                try
                {
                    SOLNOTEC.BaseClass.SOLNOTECPowerMeter powerMeter = _device.powerMeter;
                    if (powerMeter != null && powerMeter.onResetEnergy != null)
                        powerMeter.onResetEnergy();
                    else
                        _device.setResetEnergy();
                }
                catch (Exception e)
                {
                    onException?.Invoke($"Device: {_device.Name} eResetEnergy", e);
                }
            }
        }

        /// <summary>
        /// Every state and row event id is cleared first, including rows without a source, and all
        /// triggers are nulled. A rerun therefore starts empty, and turning events off leaves no
        /// triggers. Events are then recreated only when hasEvents is set: the state pair for state
        /// kinds and one trigger per row with a source.
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke($"Device: {_device.Name} establishEvents");

                ExtUIEnable?.establishEvents();

                ExtUIPinCode?.establishEvents();

                ExtUIResetButton?.establishEvents();

                SOLNOTECEvent.Remove(_owner, DeviceEvent.StateClose);

                SOLNOTECEvent.Remove(_owner, DeviceEvent.StateOpen);

                EvStateOn = null;

                foreach (SensorRow slot in ceGetSensorRows())
                {
                    SOLNOTECEvent.Remove(_owner, slot.AboveEventName);
                    SOLNOTECEvent.Remove(_owner, slot.BelowEventName);
                    slot.ChangeTrigger = null;
                }

                _extras.ToggleChangeEvent(_settings.hasEvents);

                if (!_settings.hasEvents)
                    return;

                // Close is the begin id and open the end id. Each description is the cover type
                // followed by the matching feedback text.
                if (ceIsStateKind())
                    EvStateOn = ceEstablishEvent(DeviceEvent.StateClose, _settings.coverType + " " + ceGetCloseText(),
                                                 DeviceEvent.StateOpen, _settings.coverType + " " + ceGetOpenText());

                foreach (SensorRow slot in ceGetSensorRows().Where(d => d.HasSource()))
                    slot.ChangeTrigger = ceEstablishEvent(slot.AboveEventName, slot.AboveFeedbackText, slot.BelowEventName, slot.BelowFeedbackText);
            }
            catch (Exception e)
            {
                onException?.Invoke($"Device: {_device.Name} establishEvents", e);
            }
        }

        /// <summary>
        /// The console and exception handlers are copied in when the trigger is created. Later
        /// changes to onException reach triggers only after establishEvents runs again.
        /// </summary>
        private SOLNOTECChangeEvent ceEstablishEvent(string beginId, string beginDesc, string endId, string endDesc)
        {
            return new SOLNOTECChangeEvent(_owner, beginId, beginDesc, endId, endDesc)
            {
                onConsole = _onConsole,
                onException = onException
            };
        }

        private string ceGetCloseText()
        {
            return ceGetFeedbackText(_settings.uiCloseFeedback, _settings.textClose);
        }

        private string ceGetOpenText()
        {
            return ceGetFeedbackText(_settings.uiOpenFeedback, _settings.textOpen);
        }

        /// <summary>
        /// Cleaned feedback text is preferred, with the cleaned plain text as fallback. Nulls count
        /// as empty, so both empty gives an empty string.
        /// </summary>
        private static string ceGetFeedbackText(string feedback, string text)
        {
            string s = CPLLCSDKUIX.cleanIt(feedback ?? string.Empty).Trim();

            if (s.Length <= 0)
                return CPLLCSDKUIX.cleanIt(text ?? string.Empty).Trim();

            return s;
        }

        /// <summary>
        /// Initialization only refreshes. The same guards in update apply.
        /// </summary>
        public void handleInitialization()
        {
            onConsole?.Invoke($"Device: {_device.Name} handleInitialization");

            update();
        }

        /// <summary>
        /// True builds the full home page and clears the prompt text. False shows an empty page
        /// with the disabled message. Both properties change in one batch before the home icon,
        /// name and prompt are refreshed.
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke($"Device: {_device.Name} enableDisableUI {state}");

            string homeFeedback = state ? ceCreateHomeFeedback() : ceCreateEmpty();

            string promptFeedback = state ? string.Empty : CPLLCUIConst.solnotecDeviceDisabled;

            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)_owner.Properties[DevicePropName.solnotecHomeFeedback]).Value = homeFeedback;
                ((SOLNOTECProperty<string>)_owner.Properties[DevicePropName.solnotecPromptFeedback]).Value = promptFeedback;
            }

            uiRefreshHome(state);
        }

        /// <summary>
        /// Header, page, PIN control, reset button group, field list, page end and footer are
        /// concatenated in that order. A null from the absent PIN extension concatenates as empty.
        /// </summary>
        private string ceCreateHomeFeedback()
        {
            onConsole?.Invoke($"Device: {_device.Name} ceCreateHomeFeedback {_settings.hasHome} {_settings.hasRoom} {_settings.hasTileOnly} {_settings.hasPin}");

            return CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom, false, _settings.hasTileOnly, _settings.hasPin)
                 + CPLLCSDKUIX.uiPageBegin(CPLLCUIConst.solnotecDisplay, true)
                 + ExtUIPinCode?.createUI(15)
                 + ceCreateHomeResetButton()
                 + ExtUIFields.createUI(12)
                 + CPLLCSDKUIX.uiPageEnd()
                 + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Empty when there is no reset button, so the page then has no control group.
        /// </summary>
        private string ceCreateHomeResetButton()
        {
            onConsole?.Invoke($"Device: {_device.Name} ceCreateHomeResetButton {(ExtUIResetButton != null)}");

            if (ExtUIResetButton == null)
                return string.Empty;

            return CPLLCSDKUIX.uiControlGroupBegin(DevicePropName.solnotecGroupStateControls, 12)
                 + CPLLCSDKUIX.uiButtonGroupBegin(15)
                 + ExtUIResetButton.createUI(18)
                 + CPLLCSDKUIX.uiButtonGroupEnd(15)
                 + CPLLCSDKUIX.uiControlGroupEnd(12);
        }

        /// <summary>
        /// Used for the disabled state: the header carries only the home and room flags, and the
        /// page body is empty.
        /// </summary>
        private string ceCreateEmpty()
        {
            onConsole?.Invoke($"Device: {_device.Name} ceCreateEmpty");

            return CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom)
                 + CPLLCSDKUIX.uiPageBegin(CPLLCUIConst.solnotecDisplay, true)
                 + CPLLCSDKUIX.uiPageEnd()
                 + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// The icon shows close only for state kinds whose device is on, and open otherwise. The
        /// home name always follows uiTitle.
        /// </summary>
        private void uiRefreshHome(bool state)
        {
            string stateFeedback = state ? ceCreateFeedback() : CPLLCUIConst.solnotecDeviceDisabled;
            string iconState = ceIsStateKind() && _device.isOn ? _settings.iconClose : _settings.iconOpen;

            onConsole?.Invoke($"Device: {_device.Name} iconHome {iconState} {stateFeedback}");

            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)_owner.Properties[DevicePropName.solnotecHomeIcon]).Value = iconState;
                ((SOLNOTECProperty<string>)_owner.Properties[DevicePropName.solnotecHomeName]).Value = _settings.uiTitle;
                ((SOLNOTECProperty<string>)_owner.Properties[DevicePropName.solnotecPromptIcon]).Value = iconState;
                ((SOLNOTECProperty<string>)_owner.Properties[DevicePropName.solnotecPromptName]).Value = stateFeedback;
            }
        }

        /// <summary>
        /// An unavailable device shows the programming text. Otherwise the line holds reported
        /// temperature and humidity, falls back to ceGetNotFound when neither is reported, and puts
        /// the state text first for state kinds. Blank parts are dropped before the space join,
        /// giving for example close text, temperature, then humidity.
        /// </summary>
        private string ceCreateFeedback()
        {
            if (!_device.isAvailable)
                return CPLLCUIConst.solnotecProgramming;

            List<string> sb = new List<string>();

            if (_device.hasTemperature && _device.temperatureReported)
                sb.Add(ceGetTemperature(_device.temperature));

            if (_device.hasHumidity && _device.humidityReported)
                sb.Add($"{_device.humidity}%");

            if (sb.Count == 0)
                sb.Add(ceGetNotFound());

            if (ceIsStateKind())
                sb.Insert(0, _device.isOn ? ceGetCloseText() : ceGetOpenText());

            return string.Join(" ", sb.Where(d => !string.IsNullOrWhiteSpace(d)));
        }

        /// <summary>
        /// True means the settings want Celsius for this device. The device's own scale is passed
        /// in as the default.
        /// </summary>
        private bool ceIsDesiredScale()
        {
            return _settings.isCelsius(_device.isCelsius);
        }

        private string ceGetTemperature(double e)
        {
            return $"{Math.Round(ceConvertTemperature(e), 1)}°{(ceIsDesiredScale() ? SOLNOTECEnums.TEMPERATURE_SCALE_Celsius : SOLNOTECEnums.TEMPERATURE_SCALE_Fahrenheit)}";
        }

        /// <summary>
        /// Returns the value unchanged when the wanted and reported scales match. A Celsius device
        /// shown in Fahrenheit turns 20 into 68. A Fahrenheit device shown in Celsius turns 68 into
        /// 20.
        /// </summary>
        private double ceConvertTemperature(double e)
        {
            if (ceIsDesiredScale() == _device.isCelsius)
                return e;

            if (!ceIsDesiredScale())
                return e * 9.0 / 5.0 + 32;
            else
                return (e - 32) * 5.0 / 9.0;
        }

        /// <summary>
        /// Rounds the converted value to one decimal, so 21.666 becomes 21.7.
        /// </summary>
        private double getDisplayTemperature()
        {
            return Math.Round(ceConvertTemperature(_device.temperature), 1);
        }

        /// <summary>
        /// Known units are first scaled to hPa. Imperial display gives inHg, so 1013.25 hPa becomes
        /// "29.9 inHg". Metric display of 101.3 kPa gives "1013.0 hPa". Unknown units or any other
        /// scale give the raw value with its units, trimmed when the units are empty.
        /// </summary>
        private string ceGetPressure()
        {
            string units = (_device.pressureUnits ?? string.Empty).Trim();

            string desiredDisplay = _settings.tempScale;
            double unitsToHpa = ceGetUnitsToHpa(units);

            if (unitsToHpa > 0 && desiredDisplay == DisplayScale.solnotecLengthTemperatureImperial)
                return $"{(_device.pressure * unitsToHpa * 0.02953):F1} inHg";

            if (unitsToHpa > 0 && desiredDisplay == DisplayScale.solnotecLengthTemperatureMetric)
                return $"{(_device.pressure * unitsToHpa):F1} hPa";

            return $"{_device.pressure} {units}".Trim();
        }

        /// <summary>
        /// Matched case-insensitively. Unknown or empty units return 0, which ceGetPressure treats
        /// as no conversion.
        /// </summary>
        private static double ceGetUnitsToHpa(string units)
        {
            switch (units.ToLowerInvariant())
            {
                case "hpa": case "mb": case "mbar": return 1.0;
                case "kpa": return 10.0;
                case "pa": return 0.01;
                case "inhg": return 33.8639;
                case "mmhg": return 1.33322;
                case "psi": return 68.9476;
            }

            return 0.0;
        }

        private bool ceIsStateKind()
        {
            return Kind != SOLNOTECSensorKind.none;
        }

        /// <summary>
        /// Only the display-units attribute uses this. Properties and rows check flow and usage
        /// separately.
        /// </summary>
        private bool ceHasWaterMeter()
        {
            return _device.waterMeter != null && _device.waterMeter.isPresent;
        }

        private bool ceHasWaterFlow()
        {
            return _device.waterMeter != null && _device.waterMeter.hasFlowRate;
        }

        private bool ceHasWaterUsage()
        {
            return _device.waterMeter != null && _device.waterMeter.hasUsageToday;
        }

        /// <summary>
        /// Only the metric scale selects liters. Any other value, including empty, keeps gallons.
        /// </summary>
        private bool ceUsesLiters()
        {
            return _settings.tempScale == DisplayScale.solnotecLengthTemperatureMetric;
        }

        /// <summary>
        /// Gallons to liters under the metric scale: 2 becomes 7.570823568. Otherwise the value
        /// passes through unchanged.
        /// </summary>
        private double ceConvertVolume(double e)
        {
            if (!ceUsesLiters())
                return e;

            return e * 3.785411784;
        }

        /// <summary>
        /// 1.5 shows as "1.50 Gpm", or as "5.68 Lpm" under metric.
        /// </summary>
        private string ceGetFlowReported(double flowRate)
        {
            if (!ceUsesLiters())
                return $"{flowRate:F2} Gpm";

            return $"{ceConvertVolume(flowRate):F2} Lpm";
        }

        /// <summary>
        /// 10 shows as "10.0 Gallons", or as "37.9 Liters" under metric.
        /// </summary>
        private string ceGetWaterReported(double usage)
        {
            if (!ceUsesLiters())
                return $"{usage:F1} Gallons";

            return $"{ceConvertVolume(usage):F1} Liters";
        }

        /// <summary>
        /// Returns silently on error, during initialization, or when unlicensed. All property
        /// writes share one batch. The reset button keeps its text and icon and is enabled only
        /// while the device is available. Reading properties change only for reported readings, so
        /// the last reported value stays. Home state, events and battery follow the batch, with
        /// battery refresh on only when available and enabled.
        /// </summary>
        public void update()
        {
            onConsole?.Invoke($"Device: {_device.Name} update {_device}");

            if (_owner.Base._hasError || _owner.initializing || !_owner.isLicensed)
                return;

            try
            {
                using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    ((SOLNOTECProperty<bool>)_owner.Properties[DevicePropName.solnotecOnline]).Value = _device.isAvailable;

                    ExtUIFields.setLines(ceCreateFields());
                    ExtUIResetButton?.updateUI(ExtUIResetButton.Value.text, ExtUIResetButton.Value.icon, true, _device.isAvailable);

                    if (_device.hasTemperature && _device.temperatureReported)
                        ceUpdateProperty(DevicePropName.solnotecTemperature, getDisplayTemperature());

                    if (_device.hasHumidity && _device.humidityReported)
                        ceUpdateProperty(DevicePropName.solnotecHumidity, _device.humidity);

                    if (ceHasWaterFlow() && _device.waterMeter.flowRateReported)
                        ceUpdateProperty(DevicePropName.solnotecFlowRate, Math.Round(ceConvertVolume(_device.waterMeter.flowRate), 2));

                    if (ceHasWaterUsage() && _device.waterMeter.usageTodayReported)
                        ceUpdateProperty(DevicePropName.solnotecWaterUsageToday, Math.Round(ceConvertVolume(_device.waterMeter.usageToday), 1));

                    if (ceIsStateKind())
                        ceUpdateProperty(DevicePropName.solnotecState, _device.isOn);
                }

                uiRefreshHome(ExtUIEnable?.State ?? true);

                ceUpdateEvents();

                _extras.RefreshBatteryState(_device.isAvailable && (ExtUIEnable?.State ?? true));
            }
            catch (Exception e)
            {
                onException?.Invoke($"Device {_device.Name} update", e);
            }
        }

        /// <summary>
        /// An unavailable device yields an empty list. Otherwise lines come in this order: state,
        /// readings, battery, last seen.
        /// </summary>
        private List<string> ceCreateFields()
        {
            List<string> fields = new List<string>();

            if (!_device.isAvailable)
                return fields;

            if (ceIsStateKind())
                fields.Add(SOLNOTECExtensionUIBase.friendlyName(_settings.coverType, _device.isOn ? ceGetCloseText() : ceGetOpenText()));

            fields.AddRange(ceGetReadingFields(false));

            string extras = _extras.GetBatteryDescription();
            if (extras != null)
                fields.Add(extras);

            // DateTime.MinValue marks a device never seen, so no line is added. A time from today
            // reads "at", any other day "on".
            if (_device.lastSeen != DateTime.MinValue)
                fields.Add(_device.lastSeen.Date == DateTime.Today ? $"Last seen at {_device.lastSeen}" : $"Last seen on {_device.lastSeen}");

            return fields;
        }

        /// <summary>
        /// With forLog each present reading becomes "Label=value" or "Label=Not Reported". Without
        /// it, the value is used, or null when unreported, so the list holds one entry per present
        /// reading either way. The formatter runs only for reported readings.
        /// </summary>
        private List<string> ceGetReadingFields(bool forLog)
        {
            List<string> fields = new List<string>();

            Action<bool, bool, string, Func<string>> addField = (has, reported, l, fn) =>
            {
                if (has)
                    fields.Add(forLog ? $"{l}={(reported ? fn() : "Not Reported")}" : (reported ? fn() : null));
            };

            addField(_device.hasTemperature, _device.temperatureReported, "Temperature", () => ceGetTemperature(_device.temperature));
            addField(_device.hasHumidity, _device.humidityReported, "Humidity", () => $"{_device.humidity}%");
            addField(_device.hasAbsoluteHumidity, _device.absoluteHumidityReported, "AbsoluteHumidity", () => $"{_device.absoluteHumidity} g/m3");
            addField(_device.hasLightLevel, _device.lightLevelReported, "LightLevel", () => $"{_device.lightLevel} lux");
            addField(_device.hasRelativeLight, _device.relativeLightReported, "RelativeLight", () => $"{_device.relativeLight}%");
            addField(_device.hasLightColorTemperature, _device.lightColorTemperatureReported, "LightColorTemperature", () => $"{_device.lightColorTemperature} K");
            addField(_device.hasPressure, _device.pressureReported, "Pressure", () => ceGetPressure());
            addField(_device.hasInternalPhotosensor, _device.internalPhotosensorReported, "InternalPhotosensor", () => $"{_device.internalPhotosensor}");
            addField(_device.hasExternalPhotosensor, _device.externalPhotosensorReported, "ExternalPhotosensor", () => $"{_device.externalPhotosensor}");

            if (_device.airQuality != null)
            {
                addField(_device.airQuality.hasIndex, _device.airQuality.indexReported, "Index", () => $"{_device.airQuality.index}");
                addField(_device.airQuality.hasVoc, _device.airQuality.vocReported, "Voc", () => $"{_device.airQuality.voc} ppm");
                addField(_device.airQuality.hasCarbonDioxide, _device.airQuality.carbonDioxideReported, CarbonDioxideConst.NameCarbonDioxide, () => $"{_device.airQuality.carbonDioxide} {CarbonDioxideConst.CarbonDioxideUnits}");
                addField(_device.airQuality.hasCarbonMonoxide, _device.airQuality.carbonMonoxideReported, "CarbonMonoxide", () => $"{_device.airQuality.carbonMonoxide} ppm");
                addField(_device.airQuality.hasRadon, _device.airQuality.radonReported, RadonConst.NameRadon, () => $"{_device.airQuality.radon} {RadonConst.RadonUnits}");
                addField(_device.airQuality.hasPm10, _device.airQuality.pm10Reported, Pm10Const.NamePm10, () => $"{_device.airQuality.pm10} {Pm10Const.Pm10Units}");
                addField(_device.airQuality.hasPm2p5, _device.airQuality.pm2p5Reported, Pm2p5Const.NamePm2p5, () => $"{_device.airQuality.pm2p5} {Pm2p5Const.Pm2p5Units}");

                // A null warning list counts as empty. Warnings are added in both modes, without a
                // label.
                foreach (string w in _device.airQuality.activeWarnings ?? new List<string>())
                    fields.Add($"{CPLLCUIConst.solnotecCheck}: {w}");
            }

            if (_device.powerMeter != null)
            {
                addField(_device.powerMeter.hasVoltage, _device.powerMeter.voltageReported, "Voltage", () => $"{_device.powerMeter.voltage} V");
                addField(_device.powerMeter.hasAmperage, _device.powerMeter.amperageReported, "Amperage", () => $"{_device.powerMeter.amperage} A");
                addField(_device.powerMeter.hasPower, _device.powerMeter.powerReported, "Power", () => $"{_device.powerMeter.power} {PowerConst.PowerUnits}");
                addField(_device.powerMeter.hasEnergy, _device.powerMeter.energyReported, "Energy", () => $"{_device.powerMeter.energy} kw/h");
                addField(_device.powerMeter.hasFrequency, _device.powerMeter.frequencyReported, "Frequency", () => $"{_device.powerMeter.frequency} Hz");
            }

            if (_device.waterMeter != null)
            {
                addField(_device.waterMeter.hasFlowRate, _device.waterMeter.flowRateReported, "FlowRate", () => ceGetFlowReported(_device.waterMeter.flowRate));
                addField(_device.waterMeter.hasUsageToday, _device.waterMeter.usageTodayReported, "UsageToday", () => ceGetWaterReported(_device.waterMeter.usageToday));
                addField(_device.waterMeter.hasUsageMonth, _device.waterMeter.usageMonthReported, "UsageMonth", () => ceGetWaterReported(_device.waterMeter.usageMonth));
            }

            return fields;
        }

        /// <summary>
        /// Nothing updates while the device is unavailable or disabled, so triggers keep their last
        /// state. Rows need a source, a reported value and a threshold.
        /// </summary>
        private void ceUpdateEvents()
        {
            if (!_device.isAvailable || !(ExtUIEnable?.State ?? true))
                return;

            if (ceIsStateKind())
                EvStateOn?.Update(_device.isOn);

            foreach (SensorRow slot in ceGetSensorRows().Where(d => d.HasSource() && d.IsReportedSource() && d.Threshold.HasValue))
            {
                double raw = slot.ValueSource();
                // Humidity Low with threshold 30 and a reading of 25 compares 25 < 30 and sends
                // true, driving its begin id ceSensorHumidityBelowLow.
                slot.ChangeTrigger?.Update(slot.InvertCompare ? raw < slot.Threshold.Value : raw > slot.Threshold.Value);
            }
        }

        /// <summary>
        /// Sets the home name and initializes every extension in one batch, then refreshes the home
        /// tile. It marks the owner initialized last, so updateUI does not repeat this.
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke($"Device: {_device.Name} updateUIInitialize {_settings.uiTitle}");

            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)_owner.Properties[DevicePropName.solnotecHomeName]).Value = _settings.uiTitle;
                ExtUIEnable?.initializeUI();
                ExtUIPinCode?.initializeUI();
                ExtUIFields.initializeUI();
                ExtUIResetButton?.initializeUI();
            }

            uiRefreshHome(ExtUIEnable?.State ?? true);

            _owner.isInitialized = true;
        }

        /// <summary>
        /// Applies the same guards as update, runs initialization once, refreshes the PIN control
        /// in its own batch, and then calls update.
        /// </summary>
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke($"Device: {_device.Name} updateUI {_owner.Base._hasError} {_owner.initializing} {_owner.isLicensed} {_owner.isEnabled}");
                if (_owner.Base._hasError || _owner.initializing || !_owner.isLicensed)
                    return;

                if (!_owner.isInitialized)
                    updateUIInitialize();

                using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                    ExtUIPinCode?.updateUI(true, true);

                update();
            }
            catch (Exception e)
            {
                onException?.Invoke($"Device: {_device.Name} updateUI", e);
            }
        }

        private void enableDisableUIChange(bool state)
        {
            onConsole?.Invoke($"Device: {_device.Name} enableDisableUIChange {state}");
            enableDisableUI(state);
        }

        /// <summary>
        /// The reset button's handler: any press keeps the PIN session alive before the energy
        /// reset is attempted.
        /// </summary>
        private void ueResetPressed()
        {
            onConsole?.Invoke($"Device: {_device.Name} ueResetPressed");
            ExtUIPinCode?.timerExtend();

            resetEnergy();
        }

        /// <summary>
        /// On lock, hasPin is copied from the PIN extension. ceCreateHomeFeedback passes it to the
        /// header the next time the page is built.
        /// </summary>
        private void ueRefreshPinLocked()
        {
            onConsole?.Invoke($"Device: {_device.Name} ueRefreshPinLocked");

            _settings.hasPin = ExtUIPinCode.hasPinCode;
        }

        /// <summary>
        /// Unlocking copies the same flag, so settings.hasPin tracks the extension after either
        /// event.
        /// </summary>
        private void ueRefreshPinUnLocked()
        {
            onConsole?.Invoke($"Device: {_device.Name} ueRefreshPinUnLocked");

            _settings.hasPin = ExtUIPinCode.hasPinCode;
        }
    }
}
