using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every number of seconds given to Start. Each Start begins the period
    /// again.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout { get; set; }
        public Action<string> onConsole { get; set; }

        private readonly object mLock = new object();
        private SOLNOTECTimer mTimer;

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start, Seconds: " + seconds);
            lock (mLock)
            {
                mTimer?.Dispose();
                mTimer = new SOLNOTECTimer(() => onTimedout?.Invoke(), seconds, true, false);
            }
        }
        public void Dispose()
        {
            lock (mLock)
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }
    }
}
