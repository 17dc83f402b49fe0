/*
 * A device shown as a list of buttons: builds its list extension through newList and fills it
 * with the device's modes (the list keeps at most number of them).
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);

            foreach (string mode in device.modes)
                _list.add(mode);
        }

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);
    }
}
