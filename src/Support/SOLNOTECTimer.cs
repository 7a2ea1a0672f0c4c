using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs a callback once after a number of seconds, or every that many seconds when repeat is
    /// set. Dispose does not wait for a running callback, so a callback may dispose its own timer.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer mTimer;

        /// <summary>The fourth flag is false in every caller and changes nothing.</summary>
        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool reserved)
        {
            TimeSpan lhDue = TimeSpan.FromSeconds(Math.Max(0, seconds));
            mTimer = new Timer(lhState => callback(), null, lhDue, repeat ? lhDue : Timeout.InfiniteTimeSpan);
        }
        public void Dispose()
        {
            mTimer.Dispose();
        }
    }
}
