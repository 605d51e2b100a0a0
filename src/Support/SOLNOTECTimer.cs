using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs a callback after a number of seconds, once or repeating, on a pool thread.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer timer;

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool atStart)
            : this(t => callback(), seconds, repeat, atStart)
        {
        }

        /// <param name="atStart">Runs the callback at once as well, instead of first after the period.</param>
        public SOLNOTECTimer(Action<SOLNOTECTimer> callback, double seconds, bool repeat, bool atStart)
        {
            TimeSpan period = TimeSpan.FromSeconds(seconds);
            timer = new Timer(state => callback(this), null, atStart ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Stops further runs; a callback already running is not waited for.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
