/*
 * The library's Gree example: links the units found at the addresses given (and by broadcast),
 * prints each unit as it is added and updated, applies the commands given to every unit, and stops
 * after the given number of seconds.
 *
 *   Gree <addresses> [F|C] [seconds=60] [poll=30] [mode=Heat] [setpoint=72] [fan=High]
 *        [swing=Swing] [special=Turbo] [light=on|off]
 *   addresses: {ip} or {ip}:{port}, several separated by commas
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Gree <addresses> [F|C] [seconds=N] [poll=N] [mode=..] [setpoint=..] [fan=..] [swing=..] [special=..] [light=on|off]");
                return 2;
            }
            // Started before linking, so the run length given in seconds counts the time Link and
            // the commands take; the sleep at the end waits only for what is left.
            Stopwatch clock = Stopwatch.StartNew();
            // Options are the arguments after the addresses that contain '=', split at the first
            // '=': fan=High=x gives key fan and value High=x. A key given twice makes ToDictionary
            // throw.
            Dictionary<string, string> option = args.Skip(1).Where(a => a.Contains('='))
                .ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
            // Celsius unless some argument after the addresses is exactly F; C, f or nothing all
            // give Celsius.
            bool celsius = !args.Skip(1).Contains("F");
            int seconds = option.TryGetValue("seconds", out string s) ? int.Parse(s) : 60;

            using (SOLNOTECGree gree = new SOLNOTECGree())
            {
                // Set before Link, as are the handlers below, so they are in place for whatever
                // Link reports.
                if (option.TryGetValue("poll", out string poll))
                    gree.pollingSeconds = int.Parse(poll);
                gree.onError = e => Console.WriteLine("error: " + e);
                gree.onException = (m, e) => Console.WriteLine("exception: " + m + ": " + e.Message);
                gree.onAdd = d => Console.WriteLine("added:   " + show(d));
                gree.onUpdate = d => Console.WriteLine("updated: " + show(d));
                gree.Link(args[0], celsius);
                Console.WriteLine("{0} units linked", gree.units.Count);

                // Every option given goes to every linked unit, in the fixed order mode, setpoint,
                // fan, swing, special, light; an option not given is skipped.
                foreach (GreeUnit unit in gree.units)
                {
                    if (option.TryGetValue("mode", out string mode)) unit.sendModeCommand(mode);
                    if (option.TryGetValue("setpoint", out string setpoint)) unit.setAutoTemp(double.Parse(setpoint));
                    if (option.TryGetValue("fan", out string fan)) unit.sendFanCommand(fan);
                    if (option.TryGetValue("swing", out string swing)) unit.sendSwingCommand(swing);
                    if (option.TryGetValue("special", out string special)) unit.sendSmartCommand(special);
                    // Only the exact text on turns the light on; off, ON or anything else turns it
                    // off.
                    if (option.TryGetValue("light", out string light)) unit.setDisplayLight(light == "on");
                }

                // Example: seconds=60 with 2500 ms already gone sleeps 57500 ms; if the whole time
                // has already passed, Math.Max keeps the wait at 0.
                Thread.Sleep(Math.Max(0, seconds * 1000 - (int)clock.ElapsedMilliseconds));
            }
            return 0;
        }

        static string show(SOLNOTECBaseDevice d)
        {
            // The cast means show is only for GreeUnit devices; any other device throws
            // InvalidCastException.
            GreeUnit u = (GreeUnit)d;
            // The setpoint shown is the cool range's value, and the room reads - while the unit
            // has no current temperature.
            return string.Format("{0} '{1}' at {2}: power {3}, mode {4}, setpoint {5}, room {6}, fan {7}, swing {8}, special {9}, light {10}, available {11}",
                u.ID, u.Name, u.Address, u.isOn ? "on" : "off", u.currentMode, u.cool.value, u.hasCurrentTemp ? u.currentTemp.ToString() : "-",
                u.currentFanMode, u.currentSwing, u.currentSmart, u.displayLight ? "on" : "off", u.isAvailable);
        }
    }
}
