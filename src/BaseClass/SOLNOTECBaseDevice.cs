/*
 * The state every device shares: its identity, where it is reached, whether it answers, and the
 * console and exception handlers its owner hands in.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public bool isAvailable { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }
}
