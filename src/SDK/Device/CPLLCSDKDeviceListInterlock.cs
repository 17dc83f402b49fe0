/*
 * Builds its button list as an interlocking list, reports that list's selected entry and forwards
 * mode changes to it, echoing each call to onConsole when a handler is attached.
 */
using System.Net.Http;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.Models.EntityModel;


using Newtonsoft.Json;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Data;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
			onConsole?.Invoke($"{GetType().Name}.newList({device.Name}, {item}, {number})");

			return new CPLLCSDKExtensionUIListInterlock(owner, device.coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string when _list is null, is not an interlocking list, or has no
        /// current entry.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Only logs if _list is not an interlocking list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"{GetType().Name}.setMode({device.Name}, {mode})");

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
