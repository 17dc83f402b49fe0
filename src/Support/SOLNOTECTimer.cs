/*
 * A timer that starts at once and calls back after the given seconds, then again every that many
 * seconds when repeating. Callback exceptions go to onException; Dispose stops it.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        public Action<string, Exception> onException;

        private readonly Action<object> callback;
        private readonly Timer timer;

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool fireNow)
            : this(_o => callback(), seconds, repeat, fireNow)
        {
        }

        /// <summary>
        /// fireNow makes the first call at once instead of after seconds.
        /// </summary>
        public SOLNOTECTimer(Action<object> callback, double seconds, bool repeat, bool fireNow)
        {
            this.callback = callback;
            var period = TimeSpan.FromSeconds(seconds);
            this.timer = new Timer(this.tick, null, fireNow ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        private void tick(object state)
        {
            try
            {
                this.callback(state);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECTimer callback", e);
            }
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }
    }
}
