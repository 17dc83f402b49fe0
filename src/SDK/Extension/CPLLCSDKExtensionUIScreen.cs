/*
 * Where the device shows: an attribute listing any of home, room and tile (tile only), written
 * into the settings when read back.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIScreen : SOLNOTECExtensionUIBase
    {
        private readonly SOLNOTECBaseDevice device;
        private readonly CPLLCSDKDeviceSettings settings;

        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order) : base(owner, order)
        {
            this.device = device;
            this.settings = settings;
        }

        /// <summary>
        /// The default is what the settings say now, such as "home room".
        /// </summary>
        public void establishAttributes()
        {
            string now = string.Join(" ", new[] { settings.hasHome ? "home" : null, settings.hasRoom ? "room" : null, settings.hasTileOnly ? "tile" : null }.Where(s => s != null));
            owner._Base.addString(DeviceAttr.screen, "Show On (home room tile)", string.Empty, now, false, false);
        }

        public void retrieveAttributes()
        {
            string[] words = owner._Base.getString(DeviceAttr.screen).ToLowerInvariant().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            settings.hasHome = words.Contains("home");
            settings.hasRoom = words.Contains("room");
            settings.hasTileOnly = words.Contains("tile");
            trace($"{device.Name} home {settings.hasHome} room {settings.hasRoom} tile {settings.hasTileOnly}");
        }
    }
}
