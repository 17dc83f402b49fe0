/*
 * The owner Crestron Home loads for a sensor device: it holds what the host hands an extension,
 * creates the sensor readings page and runs its lifecycle as the host calls it. The host sets the
 * on… fields: onPropertiesChanged gets each batch of changed properties, onEvent each raised event.
 * isLicensed changes only through licenseState.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Data;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKSensorOwner : ICPLLCOwner, IDisposable
    {
        public Action<List<SOLNOTECPropertyBase>> onPropertiesChanged;
        public Action<string, string> onEvent;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDeviceSettings Settings { get; }
        public CPLLCSDKPropertyTable Properties { get; } = new CPLLCSDKPropertyTable();
        public CPLLCSDKOwnerAttributes _Base { get; } = new CPLLCSDKOwnerAttributes();
        public CPLLCSDKOwnerBase Base { get; }
        public Dictionary<string, string> Events { get; } = new Dictionary<string, string>();
        public Dictionary<string, Action<string>> Actions { get; } = new Dictionary<string, Action<string>>();
        public bool isTesting => Settings.isTesting;
        public bool initializing { get; private set; } = true;
        public bool isLicensed { get; private set; }
        public bool isInitialized { get; set; }
        public bool isEnabled { get; set; } = true;

        private readonly SOLNOTECSensorDevice device;
        private readonly CPLLCSDKDeviceSensorReadings page;

        public CPLLCSDKSensorOwner(SOLNOTECSensorDevice device, CPLLCSDKDeviceSettings settings, SOLNOTECSensorKind kind = SOLNOTECSensorKind.none)
        {
            Settings = settings;
            this.device = device;
            Base = new CPLLCSDKOwnerBase(this);
            Base.PropertyChangeTracker.onChanged = list => onPropertiesChanged?.Invoke(list);
            page = new CPLLCSDKDeviceSensorReadings(this, device, kind)
            {
                onConsole = m => onConsole?.Invoke(m),
                onException = stepFailed
            };
            device.onUpdate = page.update;
        }

        /// <summary>
        /// The host's start: properties, page, actions and events, then the attribute set to func.
        /// The properties reach the host as one batch.
        /// </summary>
        public void start(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            using (Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                page.establishProperties();
                page.Link();
            }
            page.establishActions();
            page.establishEvents();
            page.establishAttributes(func);
        }

        /// <summary>
        /// The host has applied values to the attribute set: the page reads them back, and
        /// initialization ends.
        /// </summary>
        public void applied()
        {
            page.RetrieveAttributes();
            initializing = false;
            page.handleInitialization();
        }

        public void licenseState(bool state)
        {
            isLicensed = state;
            page.licenseStateChanged(state);

            if (state)
                page.updateUI();
        }

        /// <summary>
        /// A page step that fails while initializing leaves the owner in error, which stops updates.
        /// </summary>
        private void stepFailed(string message, Exception e)
        {
            if (initializing)
                Base._hasError = true;
            onException?.Invoke(message, e);
        }

        public void beginExtension(bool clear, bool b2)
        {
            _Base.begin(clear);
        }

        public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            func(_Base.items);
        }

        public void raiseEvent(string eventId)
        {
            string desc;
            if (Events.TryGetValue(eventId, out desc))
                onEvent?.Invoke(eventId, desc);
        }

        public void Dispose()
        {
            device.onUpdate = null;
            page.Dispose();
        }
    }
}
