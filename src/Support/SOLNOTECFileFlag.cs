using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while a file exists. After Start it looks every cPollSeconds and calls
    /// onChanged when the file appears or goes; a file already there at Start counts as a change.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public const double cPollSeconds = 1;

        public Action<bool> onChanged { get; set; }
        public Action<string, Exception> onException { get; set; }

        private readonly object mLock = new object();
        private readonly string mFolder;
        private readonly string mName;
        private SOLNOTECTimer mTimer;

        public SOLNOTECFileFlag(string folder, string name)
        {
            mFolder = folder;
            mName = name;
        }
        public bool isSet { get; private set; }
        public void Start()
        {
            check();
            lock (mLock)
                mTimer = new SOLNOTECTimer(check, cPollSeconds, true, false);
        }
        public void Dispose()
        {
            lock (mLock)
                mTimer?.Dispose();
        }
        private void check()
        {
            try
            {
                bool lhSet;
                lock (mLock)
                {
                    lhSet = SOLNOTECFile.Exists(mFolder, mName);
                    if (lhSet == isSet)
                        return;
                    isSet = lhSet;
                }
                onChanged?.Invoke(lhSet);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECFileFlag.check: " + mName, exception);
            }
        }
    }
}
