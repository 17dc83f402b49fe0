/*
 * Starts one device stand-in, named by the first argument, on 127.0.0.1 and runs it until the
 * process is stopped: gree, mdns, ssdp or modbus, followed by that device's own arguments.
 */
using System;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Stubs.Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] rest = args.Skip(1).ToArray();
            IDisposable device;
            switch (args.FirstOrDefault())
            {
                case "gree": device = GreeDevice.Run(rest); break;
                case "mdns": device = MdnsDevice.Run(rest); break;
                case "ssdp": device = SsdpDevice.Run(rest); break;
                case "modbus": device = ModbusDevice.Run(rest); break;
                default:
                    Console.Error.WriteLine("usage: Devices gree|mdns|ssdp|modbus [arguments]");
                    return 2;
            }
            Console.WriteLine("running; stop with Ctrl+C");
            using (device)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
