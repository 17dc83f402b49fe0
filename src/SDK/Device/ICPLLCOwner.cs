/*
 * The owner of device pages: what Crestron Home hands an extension (settings, the property table,
 * the attribute set, events and actions, the licence and initialization state), and the two
 * interfaces a device page offers its owner.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Data;

namespace SOLNOTEC.SDK.Device
{
    public interface ICPLLCOwner
    {
        bool isTesting { get; }
        CPLLCSDKDeviceSettings Settings { get; }
        CPLLCSDKPropertyTable Properties { get; }
        CPLLCSDKOwnerAttributes _Base { get; }
        CPLLCSDKOwnerBase Base { get; }
        /// <summary>
        /// Registered event ids and their descriptions; only these reach the host.
        /// </summary>
        Dictionary<string, string> Events { get; }
        /// <summary>
        /// Actions by name; the host invokes them with an optional text (a PIN entry's digits).
        /// </summary>
        Dictionary<string, Action<string>> Actions { get; }
        bool initializing { get; }
        bool isLicensed { get; }
        bool isInitialized { get; set; }
        bool isEnabled { get; set; }

        void beginExtension(bool clear, bool b2);
        void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void raiseEvent(string eventId);
    }

    /// <summary>
    /// The lifecycle the owner runs, in the order the host calls it.
    /// </summary>
    public interface ICPLLCDevice
    {
        SOLNOTECSensorKind Kind { get; }
        void establishProperties();
        void Link();
        void establishActions();
        void establishEvents();
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void RetrieveAttributes();
        void handleInitialization();
        void licenseStateChanged(bool state);
        void update();
        void updateUI();
        void Dispose();
    }

    /// <summary>
    /// What the page's extensions drive on it.
    /// </summary>
    public interface ICPLLCDeviceExtension
    {
        Action<string> onConsole { get; set; }
        void enableDisableUI(bool state);
        void updateUIInitialize();
    }
}
