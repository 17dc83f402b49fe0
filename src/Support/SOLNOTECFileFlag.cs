/*
 * A file flag: set while the file User/<folder>/<name> exists (relative to the working folder).
 * Start reads it and then checks it every two seconds, raising onChanged with the new state each
 * time it changes (a flag found set at Start counts as a change from unset).
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag
    {
        private const int checkSeconds = 2;

        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string mPath;
        private volatile bool mIsSet;
        private SOLNOTECPolling mPoller;

        public SOLNOTECFileFlag(string folder, string name)
        {
            mPath = Path.Combine("User", folder, name);
        }

        public bool isSet
        {
            get { return mIsSet; }
        }

        public void Start()
        {
            check();
            mPoller = new SOLNOTECPolling { lowPriority = true, onTimedout = check, onException = onException };
            mPoller.Start(checkSeconds);
        }

        public void Dispose()
        {
            mPoller?.Dispose();
        }

        private void check()
        {
            bool value = File.Exists(mPath);
            if (value == mIsSet)
                return;
            mIsSet = value;
            onChanged?.Invoke(value);
        }
    }
}
