/*
 * A poller: one background thread calls onTimedout every interval, so two polls never run at once.
 * PollNow wakes it at once. While polls fail it waits twice as long each time, up to four times the
 * set interval; a success brings the set interval back. The per-thread ambient value of the thread
 * that made it is carried to its thread, as PCQueue does for its worker.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        [ThreadStatic]
        private static object mThreadAmbient;

        /// <summary>
        /// A per-thread value that PCQueue and the poller carry from their creator to their own thread.
        /// </summary>
        public static object ambient
        {
            get { return mThreadAmbient; }
            set { mThreadAmbient = value; }
        }

        public Action onTimedout;
        public Action<string, Exception> onException;

        /// <summary>
        /// Set before Start: the polling thread runs below normal priority.
        /// </summary>
        public bool lowPriority;

        private const int cMaxFactor = 4;
        private readonly object mAmbient = ambient;
        private readonly object mLock = new object();
        private Thread mThread;
        private int mSeconds, mWait;
        private bool mNow, mDisposed;

        /// <summary>
        /// Polls every seconds, the first time one interval from now.
        /// </summary>
        public void Start(int seconds)
        {
            lock (mLock)
            {
                mSeconds = Math.Max(1, seconds);
                mWait = mSeconds;
                if (mThread != null || mDisposed)
                    return;
                mThread = new Thread(run) { IsBackground = true, Name = "SOLNOTECPolling" };
                mThread.Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal;
                mThread.Start();
            }
        }

        public void PollNow()
        {
            lock (mLock)
            {
                mNow = true;
                Monitor.PulseAll(mLock);
            }
        }

        public void Succeeded()
        {
            lock (mLock)
                mWait = mSeconds;
        }

        public void Failed()
        {
            lock (mLock)
                mWait = Math.Min(mWait * 2, mSeconds * cMaxFactor);
        }

        /// <summary>
        /// No poll starts after this; one already running finishes.
        /// </summary>
        public void Dispose()
        {
            lock (mLock)
            {
                mDisposed = true;
                Monitor.PulseAll(mLock);
            }
        }

        private void run()
        {
            ambient = mAmbient;
            while (true)
            {
                lock (mLock)
                {
                    long due = Environment.TickCount64 + mWait * 1000L, left;
                    while (!mNow && !mDisposed && (left = due - Environment.TickCount64) > 0)
                        Monitor.Wait(mLock, (int)left);
                    if (mDisposed)
                        return;
                    mNow = false;
                }
                try { onTimedout?.Invoke(); }
                catch (Exception ex) { onException?.Invoke("SOLNOTECPolling.onTimedout", ex); }
            }
        }
    }
}
