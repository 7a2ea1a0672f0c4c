/*
 * Tracks whether debug output is on for one driver assembly. It starts from the atStart value and,
 * after Start, watches two flag files in the development folder, one named after the assembly and
 * one shared wildcard, recomputing the state whenever either changes. The logger is started
 * whenever debugging becomes on, and onChanged reports each real change.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;
namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();

        private Assembly driver;
        private string title;
        private bool debug;
        private string mDriverVersion = "{LICENSE-REQUIRED}";
        private SOLNOTECFileFlag driverFlag;
        private SOLNOTECFileFlag wildcardFlag;

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            driver = assembly;
            title = module;
            debug = atStart;
            // debug keeps the constructor value for good, so with atStart true the flag files can
            // never turn debugging off.
            isOn = atStart;
            if (isOn)
                loggerStart();
        }
        public bool isOn { get; private set; }
        public string driverVersion { get { return mDriverVersion; } private set { mDriverVersion = value; } }
        public void Dispose ()
        {
            onConsole?.Invoke ("SOLNOTECDebugSwitch.Dispose");
            // Null-conditional because the flags only exist after Start has run.
            driverFlag?.Dispose ();
            wildcardFlag?.Dispose ();
            Logger?.Stop ();
        }
        public void Start()
        {
            string lhName = driver.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion (driver);
            // An assembly without a version in its resource keeps the placeholder text in console
            // messages.
            if (driverVersion == string.Empty)
                driverVersion = "{LICENSE-REQUIRED}";
            onConsole?.Invoke("SOLNOTECDebugSwitch.Start, Name: " + lhName);
            if (debug)
                CrestronConsole.PrintLine(title + ", " + driverVersion + ": debugging enabled");
            driverFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDevelopment, lhName);
            wildcardFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDevelopment, SOLNOTECLicensePaths.cWildcard);
            foreach (SOLNOTECFileFlag lhFlag in new SOLNOTECFileFlag[] { driverFlag, wildcardFlag })
            {
                // Both flags feed the same handler, which reads both, so the result does not
                // depend on which file changed.
                lhFlag.onException = fileOnException;
                lhFlag.onChanged = fileOnChanged;
                lhFlag.Start();
            }
        }
        public void Log(string message)
        {
            Logger.Log(message);
        }
        private void fileOnChanged ()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.fileOnChanged");
            // Example: atStart false, driver flag set and wildcard clear gives true; clearing the
            // driver flag later gives false.
            bool debugging = debug || driverFlag?.isSet == true || wildcardFlag?.isSet == true;
            if (debugging == isOn)
                return;
            CrestronConsole.PrintLine(title + ", " + driverVersion + ": debugging " + (debugging ? "ENABLED" : "disabled"));
            isOn = debugging;
            if (debugging)
                loggerStart();
            onChanged?.Invoke(debugging);
        }
        private void loggerStart ()
        {
            Logger.Start();
            // A displayMessage already set by a caller is kept.
            if (Logger.displayMessage == null)
                Logger.displayMessage = loggerConsole;
        }
        private void fileOnException (string context, Exception exception)
        {
            onException?.Invoke (context, exception);
        }
        /// <summary>
        /// The flag's value is ignored; fileOnChanged recomputes from both flags.
        /// </summary>
        private void fileOnChanged (bool _)
        {
            fileOnChanged ();
        }
        private void loggerConsole (string message)
        {
            CrestronConsole.PrintLine(title + ", " + message);
        }
    }
}
