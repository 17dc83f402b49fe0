/*
 * The feedback text of a sensor page whose temperature and humidity are not reported.
 */
using System.Linq;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceSensorReadings
    {
        /// <summary>
        /// The first other reported reading stands in; with none, the not-found text.
        /// </summary>
        private string ceGetNotFound()
        {
            return ceGetReadingFields(false).FirstOrDefault(f => f != null) ?? CPLLCUIConst.solnotecNotFound;
        }
    }
}
