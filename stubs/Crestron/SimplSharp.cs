/*
 * Stand-in for Crestron's SimplSharp host assembly: the control system's console and error log.
 * Console lines go to standard output, error-log lines to standard error; a console command is
 * answered from the environment variable CRESTRON_CONSOLE_<COMMAND>.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.Out.WriteLine(message);
        }

        /// <summary>
        /// "version" is answered from CRESTRON_CONSOLE_VERSION; an unset variable gives false and "".
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = Environment.GetEnvironmentVariable("CRESTRON_CONSOLE_" + command.Trim().ToUpperInvariant());
            if (response != null)
                return true;
            response = string.Empty;
            return false;
        }
    }

    public static class ErrorLog
    {
        public static void Warn(string message)
        {
            Console.Error.WriteLine("Warn: " + message);
        }

        public static void Exception(string message, Exception ex)
        {
            Console.Error.WriteLine("Exception: " + message + " " + ex);
        }
    }
}
