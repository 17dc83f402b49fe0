/*
 * The interlocking mode list keeps one of the device's modes selected.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The 3 passed when the list is built goes with Dry, the fourth of the device's four modes,
    /// being refused just like Fan, which is not a device mode at all.
    /// </summary>
    public class ListInterlockTests
    {
        [Fact]
        public void SelectsOneOfTheDevicesModes()
        {
            var device = new SOLNOTECListButtonsDevice { Name = "AC", coverType = "Mode" };
            device.modes.AddRange(new[] { "Auto", "Cool", "Heat", "Dry" });
            var owner = new CPLLCSDKSensorOwner(new SOLNOTECSensorDevice(), new CPLLCSDKDeviceSettings());
            var list = new CPLLCSDKDeviceListInterlock(owner, device, "mode", 3);

            // Nothing is selected until setMode succeeds, so Current starts as an empty string.
            Assert.Equal("", list.Current);
            list.setMode("Cool");
            Assert.Equal("Cool", list.Current);
            list.setMode("Heat");
            Assert.Equal("Heat", list.Current);
            // A refused mode leaves the previous selection in place rather than clearing it.
            list.setMode("Fan");
            Assert.Equal("Heat", list.Current);
            list.setMode("Dry");
            Assert.Equal("Heat", list.Current);
        }
    }
}
