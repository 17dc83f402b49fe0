/*
 * The feedback text of a sensor page whose temperature and humidity are not reported.
 */
namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceSensorReadings
    {
        private string ceGetNotFound()
        {
            return CPLLCUIConst.solnotecNotFound;
        }
    }
}
