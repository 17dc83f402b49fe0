/*
 * Stand-in for Crestron's device-driver SDK assemblies (Crestron Home extensions): the delegate through
 * which the host receives the attribute set (configuration items) a device page offers, and the
 * configuration item itself. Only the types; what the host does with them is the caller's part.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.Models.EntityModel;

namespace Crestron.DeviceDrivers.Models.EntityModel
{
    public class ConfigurationItem
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Units { get; set; }
        public string Kind { get; set; }
        public string Default { get; set; }
        public string Value { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class DelegateDataDrivenConfigurationController
    {
        public delegate void ApplyConfigurationItemValuesFunc(IList<ConfigurationItem> items);
    }
}
