/*
 * The state every heating and cooling device shares: power, mode, fan, swing and special modes with
 * the lists a device offers, its setpoint ranges and room temperature, and the commands a device
 * must carry out.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public abstract class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isCentigrade { get; set; }
        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public bool useSingleSetPoint { get; set; }
        public bool hasCurrentTemp { get; set; }
        public bool isOn { get; set; }
        public double currentTemp { get; set; }

        public string currentMode { get; set; }
        public string acMode { get; set; }
        public string currentFanMode { get; set; }
        public string currentSwing { get; set; }
        public string currentSmart { get; set; }

        // Display name -> device value of each mode the device offers; filled by the device.
        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> swingModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

        public SOLNOTECRange heat { get; } = new SOLNOTECRange();
        public SOLNOTECRange cool { get; } = new SOLNOTECRange();
        public SOLNOTECRange auto { get; } = new SOLNOTECRange();

        public abstract void sendModeCommand(string mode);
        public abstract void sendFanCommand(string command);
        public abstract void sendSwingCommand(string command);
        public abstract void sendSmartCommand(string command);
        public abstract void setAutoTemp(double temp);
        public abstract void setHeatTemp(double temp);
        public abstract void setCoolTemp(double temp);

        // Reads the device's state again now.
        public abstract void sync();
    }
}
