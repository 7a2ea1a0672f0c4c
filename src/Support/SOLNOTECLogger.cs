/*
 * Passes log lines on only while started: Log hands a message to displayMessage between Start and
 * Stop, and a new logger drops every line until Start is called.
 */
using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// While started, hands each logged line to displayMessage.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage { get; set; }

        private volatile bool mStarted;

        public void Start()
        {
            mStarted = true;
        }
        public void Stop()
        {
            mStarted = false;
        }
        public void Log(string message)
        {
            if (mStarted)
                displayMessage?.Invoke(message);
        }
    }
}
