/*
 * Finds the control system's firmware version by running the console 'version' command, caches it
 * in static fields and compares it against a wanted major and minor. All access goes through
 * mLock, so only one query runs at a time.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private static readonly object mLock = new object();
        private static string mVersion = string.Empty;
        private static int mMajor = 0;
        private static int mMinor = 0;
        private static int mAttemptCount = 0;
        /// <summary>
        /// Environment.TickCount at the last query; used to space out retries once the first
        /// attempts are spent.
        /// </summary>
        private static int mLastAttemptTick = 0;

        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");
            lock (mLock)
            {
                resolveVersion();
                return mVersion;
            }
        }
        /// <summary>
        /// unknown is returned when no version could be found. With version 2.8.1, atLeast(2, 5)
        /// and atLeast(2, 8) are true and atLeast(3, 0) is false.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.atLeast, Major: {0}, Minor: {1}", major, minor));
            lock (mLock)
            {
                resolveVersion();
                if (mVersion == string.Empty)
                    return unknown;
                return mMajor > major || (mMajor == major && mMinor >= minor);
            }
        }
        private static void resolveVersion ()
        {
            // A version once found is kept for the life of the process and never queried again.
            if (mVersion != string.Empty)
                return;
            const int cMaxAttempts = 3;
            const int cRetryMilliseconds = 60000;
            // The first three calls each query at once; after that a call queries only if 60000 ms
            // have passed since the last attempt, so repeated failures cost at most one command
            // per minute.
            if (mAttemptCount >= cMaxAttempts &&
                Environment.TickCount - mLastAttemptTick < cRetryMilliseconds)
                return;
            mAttemptCount++;
            mLastAttemptTick = Environment.TickCount;
            onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.resolveVersion, Attempt: {0}", mAttemptCount));
            try
            {
                string lhResponse = string.Empty;
                bool lhResult = CrestronConsole.SendControlSystemCommand("version", ref lhResponse);
                // The command's return value is only logged; success is decided by whether the
                // response matches.
                Match lhMatch = parseVersion(lhResponse);
                onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.resolveVersion, Result: {0}, Match: {1}", lhResult, lhMatch.Success));
                if (!lhMatch.Success)
                    return;
                mMajor = int.Parse(lhMatch.Groups[2].Value);
                mMinor = int.Parse(lhMatch.Groups[3].Value);
                // mVersion is set last, so if parsing a number throws, the version stays empty and
                // a later call retries.
                mVersion = lhMatch.Groups[1].Value;
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECHomeVersion.resolveVersion", exception);
            }
        }
        private static Match parseVersion (string response)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.parseVersion");
            Match lhMatch = Match.Empty;
            // Tries the suffixes in order and returns the first match; the result is the
            // unsuccessful Match.Empty if neither matches or the response is null.
            foreach (string lhSuffix in new string[] { "Professional", "Smarthome" })
            {
                // Group 1 is the whole version. Groups 2 and 3 are its first two numbers, stored
                // as mMajor and mMinor. For "V2.8.1" that gives 2.8.1, 2 and 8.
                string lhPattern = Regex.Escape(lhSuffix) + @".*V((\d+)\.(\d+)\.\d+)";
                lhMatch = Regex.Match(response ?? string.Empty, lhPattern);
                if (lhMatch.Success)
                    break;
            }
            return lhMatch;
        }
    }
}
