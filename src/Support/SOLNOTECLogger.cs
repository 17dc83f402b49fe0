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
        private const string logPath = "User/SOLNOTEC/debug.log";

        /// <summary>
        /// Receives each logged entry while the logger is started.
        /// </summary>
        public Action<string> displayMessage;

        // One lock for the file that every driver's logger shares; each line is appended on its own.
        private static readonly object mLock = new object();
        private volatile bool mStarted;

        /// <summary>
        /// Makes sure the log folder exists and starts appending entries.
        /// </summary>
        public void Start()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            mStarted = true;
        }

        public void Stop()
        {
            mStarted = false;
        }

        public void Log(string message)
        {
            if (!mStarted)
                return;
            lock (mLock)
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            displayMessage?.Invoke(message);
        }
    }
}
