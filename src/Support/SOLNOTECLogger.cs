/*
 * A driver's debug log: while started, each entry is appended with a time stamp to
 * User/SOLNOTEC/debug.log (relative to the working folder) and handed to displayMessage.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        private const string path = "User/SOLNOTEC/debug.log";

        /// <summary>
        /// Receives each logged entry while the logger is started.
        /// </summary>
        public Action<string> displayMessage;

        private readonly object mLock = new object();
        private StreamWriter mWriter;

        /// <summary>
        /// Opens the log file for appending; does nothing while it is open.
        /// </summary>
        public void Start()
        {
            lock (mLock)
            {
                if (mWriter != null)
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                mWriter = new StreamWriter(path, true) { AutoFlush = true };
            }
        }

        public void Stop()
        {
            lock (mLock)
            {
                mWriter?.Dispose();
                mWriter = null;
            }
        }

        public void Log(string message)
        {
            lock (mLock)
            {
                if (mWriter == null)
                    return;
                mWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
            }
            displayMessage?.Invoke(message);
        }
    }
}
