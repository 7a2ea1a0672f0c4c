/*
 * Keeps a set of thermostat connections in step with a list of address strings and reports their
 * state through the base class callbacks. Link parses and deduplicates the addresses, takes
 * unwanted thermostats out of thermostatList, reuses retired ones or creates new ones for new
 * targets, waits for them to become established and then starts the periodic health check. Both
 * lists are guarded by thermostatLock, while operationLock keeps Link calls from overlapping.
 * Thermostats call back through onRecover and onUpdateThermostat; onRecover can swap a retired
 * thermostat back in by matching ID, and restore raises onAdd at most once per thermostat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
namespace SOLNOTEC.Devices
{
    public class SOLNOTECAprilAire : SOLNOTECBaseActions
    {
        /// <summary>
        /// Port used when an address string has no ':port' part.
        /// </summary>
        public const int cDefaultPort = 8000;
        /// <summary>
        /// Passed to healthChecker.Start once Link reaches its end.
        /// </summary>
        public const int cCheckSeconds = 60;

        /// <summary>
        /// Set first in Dispose and checked by Link's wait loop and by restore, so a late link or
        /// recovery stops adding work after disposal; volatile so a loop on another thread sees the
        /// change.
        /// </summary>
        private volatile bool isDisposed;
        private readonly object thermostatLock = new object();
        private readonly object operationLock = new object();
        /// <summary>
        /// Thermostats dropped from the target list while still established; kept aside so a later
        /// Link or onRecover can put them back instead of creating a new one.
        /// </summary>
        private readonly List<AprilAireThermostat> retiredThermostats = new List<AprilAireThermostat>();
        /// <summary>
        /// The live set; Link adds a thermostat only for a target that has none at that address and
        /// port.
        /// </summary>
        private readonly List<AprilAireThermostat> thermostatList = new List<AprilAireThermostat>();
        private readonly SOLNOTECPolling healthChecker = new SOLNOTECPolling();
        public SOLNOTECAprilAire()
        {
            // Each time the poller fires, onHealthChecked recounts the online thermostats.
            healthChecker.onTimedout = onHealthChecked;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can loop over it while Link or onRecover
        /// changes the underlying list.
        /// </summary>
        public List<AprilAireThermostat> Thermostats { get { lock (thermostatLock) return thermostatList.ToList(); } }
        public int linkSeconds { get; set; } = 30;
        public int reconnectSeconds { get; set; } = 3600;
        /// <summary>
        /// isDisposed is set first so Link's wait loop and restore stop. Both live and retired
        /// thermostats are retired, with the list copied under the lock and Retire called outside
        /// it. Errors are reported through onException, not thrown.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECAprilAire.Dispose");
            try
            {
                isDisposed = true;
                healthChecker.Dispose();
                List<AprilAireThermostat> lhToDispose;
                lock (thermostatLock)
                    lhToDispose = thermostatList.Concat(retiredThermostats).ToList();
                foreach (AprilAireThermostat thermostat in lhToDispose)
                    thermostat.Retire();
                isLinked = false;
                isOnline = false;
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECAprilAire.Dispose", exception);
            }
        }
        /// <summary>
        /// Pushes the console sink to the poller and to every thermostat, retired ones included, so
        /// a retired thermostat that is later reused logs to the same place.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTECAprilAire.setConsole");
            healthChecker.onConsole = console;
            List<AprilAireThermostat> thermostatsToUpdate;
            lock (thermostatLock)
                thermostatsToUpdate = thermostatList.Concat(retiredThermostats).ToList();
            foreach (AprilAireThermostat thermostat in thermostatsToUpdate)
                thermostat.SetOnConsole(console);
        }
        public void Link(IEnumerable<string> addresses)
        {
            onConsole?.Invoke("SOLNOTECAprilAire.Link");
            lock (operationLock)
            {
                try
                {
                    onBegin?.Invoke();
                    if (isDisposed)
                        return;
                    List<string> lhUniqueAddresses = (addresses ?? Array.Empty<string>()).Select(lhAddress => lhAddress?.Trim()).Where(lhAddress => lhAddress != string.Empty).Distinct().ToList();
                    List<KeyValuePair<string, int>> targetList = new List<KeyValuePair<string, int>>();
                    foreach (string lhAddress in lhUniqueAddresses)
                    {
                        if (tryParseAddress(lhAddress, out string lhParsedAddress, out int lhParsedPort))
                        {
                            if (!targetList.Any(lhTarget => string.Equals(lhTarget.Key, lhParsedAddress, StringComparison.OrdinalIgnoreCase) && lhTarget.Value == lhParsedPort))
                                targetList.Add(new KeyValuePair<string, int>(lhParsedAddress, lhParsedPort));
                        }
                        else
                        {
                            // A bad entry is reported and skipped; the remaining addresses are
                            // still linked.
                            onConsole?.Invoke("SOLNOTECAprilAire.Link, invalid IP address: " + lhAddress + ", Expect: xxx.xxx.xxx.xxx:xxxxx");
                            onInvalidIP?.Invoke();
                        }
                    }

                    List<AprilAireThermostat> deletedThermostats = new List<AprilAireThermostat>();
                    List<AprilAireThermostat> newThermostats = new List<AprilAireThermostat>();
                    List<AprilAireThermostat> linkedThermostats = new List<AprilAireThermostat>();
                    List<AprilAireThermostat> retiringThermostats = new List<AprilAireThermostat>();
                    // All list changes happen in this one locked block; the calls on the collected
                    // thermostats (CloseLink, Retire, Move, Open) run after it, so the lock is not
                    // held during them.
                    lock (thermostatLock)
                    {
                        // Any live thermostat whose address and port is not among the targets is
                        // removed.
                        deletedThermostats.AddRange(thermostatList.Where(lhThermostat => !targetList.Any(lhTarget => string.Equals(lhTarget.Key, lhThermostat.Address, StringComparison.OrdinalIgnoreCase) && lhTarget.Value == lhThermostat.Port)));
                        foreach (AprilAireThermostat thermostat in deletedThermostats)
                        {
                            thermostatList.Remove(thermostat);
                            // Only established ones are kept as retired for reuse; the rest are
                            // retired outright below.
                            if (thermostat.isEstablished)
                                retiringThermostats.Add(thermostat);
                        }
                        retiredThermostats.AddRange(retiringThermostats);
                        // Targets that already have a live thermostat at that address and port are
                        // skipped, so their connections are left alone.
                        foreach (KeyValuePair<string, int> target in targetList.Where(isUnlinkedTarget))
                        {
                            // A retired thermostat at the same address and port is preferred over
                            // creating a new one.
                            AprilAireThermostat thermostat = retiredThermostats.FirstOrDefault(lhThermostat => string.Equals(lhThermostat.Address, target.Key, StringComparison.OrdinalIgnoreCase) && lhThermostat.Port == target.Value);
                            if (thermostat != null)
                            {
                                retiredThermostats.Remove(thermostat);
                                linkedThermostats.Add(thermostat);
                            }
                            else
                            {
                                thermostat = new AprilAireThermostat(this, target.Key, target.Value) { onException = onException };
                                thermostat.SetOnConsole(onConsole);
                                newThermostats.Add(thermostat);
                            }
                            thermostatList.Add(thermostat);
                        }
                    }

                    // Retiring ones only get CloseLink so they stay reusable; the others get
                    // Retire.
                    foreach (AprilAireThermostat thermostat in deletedThermostats)
                    {
                        if (retiringThermostats.Contains(thermostat))
                            thermostat.CloseLink();
                        else
                            thermostat.Retire();
                    }
                    // Reused thermostats are moved to their own address and port, which is the
                    // target they were matched on.
                    foreach (AprilAireThermostat thermostat in linkedThermostats)
                        thermostat.Move(thermostat.Address, thermostat.Port);
                    foreach (AprilAireThermostat thermostat in newThermostats)
                        thermostat.Open();
                    // Waits at most linkSeconds, and at least one second even if linkSeconds is
                    // zero or negative, checking every 250 ms until every thermostat is
                    // established. With the default of 30 the loop ends within about 30 s;
                    // Thermostats takes a fresh copy on each check.
                    DateTime lhLinkedUntil = DateTime.UtcNow.AddSeconds(Math.Max(1, linkSeconds));
                    while (!isDisposed && DateTime.UtcNow < lhLinkedUntil && Thermostats.Any(lhThermostat => !lhThermostat.isEstablished))
                        Thread.Sleep(250);
                    // A Dispose during the wait ends Link without setting isLinked or starting the
                    // health check; onEnd still runs from the finally block.
                    if (isDisposed)
                        return;
                    List<AprilAireThermostat> lhThermostats = Thermostats;
                    // An empty list is reported as an error, but Link still marks itself linked
                    // and starts the health check.
                    if (lhThermostats.Count == 0)
                        onError?.Invoke("SOLNOTECAprilAire.Link, Unexpected thermostat count: 0, Expect: 1 or more");
                    foreach (AprilAireThermostat lhDeadThermostat in lhThermostats.Where(lhThermostat => !lhThermostat.isEstablished))
                        onError?.Invoke(string.Format("SOLNOTECAprilAire.Link, Unable to connect: {0} [{1}], continuing, check info: NET ADDIP {0}", lhDeadThermostat.Address, lhDeadThermostat.Port));
                    // isLinked means Link ran to the end, not that any thermostat connected;
                    // isOnline is true when at least one did.
                    isLinked = true;
                    isOnline = lhThermostats.Any(lhThermostat => lhThermostat.isEstablished);
                    healthChecker.Start(cCheckSeconds);
                }
                catch (Exception lhException)
                {
                    onException?.Invoke("SOLNOTECAprilAire.Link", lhException);
                }
                finally
                {
                    onEnd?.Invoke();
                }
            }
        }
        /// <summary>
        /// Runs the same check Link applies, so input can be tested before calling Link; null
        /// counts as empty and is rejected.
        /// </summary>
        public static bool isAddress(string address)
        {
            return tryParseAddress((address ?? string.Empty).Trim(), out _, out _);
        }
        private static bool tryParseAddress(string address, out string outAddress, out int outPort)
        {
            outAddress = string.Empty;
            outPort = cDefaultPort;
            string[] lhParts = (address ?? string.Empty).Split(':');
            if (lhParts.Length > 2)
                return false;
            if (!IPAddress.TryParse(lhParts[0], out _) || lhParts[0].Split('.').Length != 4)
                return false;
            if (lhParts.Length == 2)
            {
                if (!int.TryParse(lhParts[1], out outPort) || outPort <= 0 || outPort >= 65536)
                    return false;
            }
            outAddress = lhParts[0];
            return true;
        }
        /// <summary>
        /// Called with a thermostat that has reported in. Under the lock it looks for a retired
        /// thermostat with the same ID and for another live one with the same ID or the same
        /// address and port. If there is a retired match and no duplicate, the match takes over the
        /// caller's slot. If there is a duplicate, the caller drops out. Otherwise the caller is
        /// restored.
        /// </summary>
        internal void onRecover(AprilAireThermostat thermostat)
        {
            onConsole?.Invoke(string.Format("SOLNOTECAprilAire.onReconnect: {0}", thermostat));
            AprilAireThermostat lhRetiredThermostat, lhDuplicateThermostat;
            lock (thermostatLock)
            {
                lhRetiredThermostat = retiredThermostats.FirstOrDefault(lhCandidate => string.Equals(lhCandidate.ID, thermostat.ID, StringComparison.OrdinalIgnoreCase));
                lhDuplicateThermostat = thermostatList.FirstOrDefault(lhThermostat => !ReferenceEquals(lhThermostat, thermostat) && (string.Equals(lhThermostat.ID, thermostat.ID, StringComparison.OrdinalIgnoreCase) || string.Equals(lhThermostat.Address, thermostat.Address, StringComparison.OrdinalIgnoreCase) && lhThermostat.Port == thermostat.Port));
                // The swap also requires the caller to still be in thermostatList; if any
                // condition fails, the retired match is ignored.
                if (lhRetiredThermostat != null && lhDuplicateThermostat == null && thermostatList.Contains(thermostat))
                {
                    retiredThermostats.Remove(lhRetiredThermostat);
                    // Replaces in place so the list keeps its order and count.
                    thermostatList[thermostatList.IndexOf(thermostat)] = lhRetiredThermostat;
                }
                else
                    lhRetiredThermostat = null;
            }
            if (lhRetiredThermostat != null)
            {
                // The newcomer is retired and the older object carries on at the newcomer's
                // address and port.
                thermostat.Retire();
                lhRetiredThermostat.Move(thermostat.Address, thermostat.Port);
                return;
            }
            if (lhDuplicateThermostat != null)
            {
                // The caller is removed and retired; the thermostat already in the list is kept.
                onError?.Invoke(string.Format("SOLNOTECAprilAire.onReconnect, Duplicate address: {0} [{1}], Thermostat: {2} [{3}], Name: {4}", thermostat.Address, thermostat.Port, lhDuplicateThermostat.Address, lhDuplicateThermostat.Port, lhDuplicateThermostat.Name));
                lock (thermostatLock)
                    thermostatList.Remove(thermostat);
                thermostat.Retire();
                return;
            }
            restore(thermostat);
        }
        /// <summary>
        /// The isRestored check and setRestored run under one lock, so two concurrent calls for the
        /// same thermostat raise onAdd only once; onAdd itself runs outside the lock. Nothing is
        /// raised after Dispose.
        /// </summary>
        private void restore(AprilAireThermostat thermostat)
        {
            onConsole?.Invoke("SOLNOTECAprilAire.restore: " + thermostat.ID);
            lock (thermostatLock)
            {
                if (isDisposed || thermostat.isRestored())
                    return;
                thermostat.setRestored(true);
            }
            onAdd?.Invoke(thermostat);
        }
        internal void onUpdateThermostat(AprilAireThermostat thermostat)
        {
            onConsole?.Invoke(string.Format("SOLNOTECAprilAire.onUpdateThermostat: {0}", thermostat));
            onUpdate?.Invoke(thermostat);
        }
        /// <summary>
        /// Works on a copy, so thermostats added or removed during the loop are not affected.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("SOLNOTECAprilAire.Refresh");
            foreach (AprilAireThermostat thermostat in Thermostats)
                thermostat.sync();
        }
        /// <summary>
        /// Only the live list is checked; retired thermostats are not. isOnline turns false when
        /// every check returns false or the list is empty. An exception from one thermostat ends
        /// the pass and leaves isOnline unchanged.
        /// </summary>
        private void onHealthChecked()
        {
            onConsole?.Invoke("SOLNOTECAprilAire.onHealthChecked");
            try
            {
                int lhOnlineCount = 0;
                foreach (AprilAireThermostat thermostat in Thermostats)
                {
                    if (thermostat.CheckAvailabilityAndReopenIfNecessary())
                        lhOnlineCount++;
                }
                isOnline = lhOnlineCount > 0;
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECAprilAire.onHealthChecked", exception);
            }
        }
        /// <summary>
        /// Called from inside Link's thermostatLock block, so it reads thermostatList without
        /// taking the lock itself.
        /// </summary>
        private bool isUnlinkedTarget(KeyValuePair<string, int> target)
        {
            return !thermostatList.Any(lhThermostat => string.Equals(lhThermostat.Address, target.Key, StringComparison.OrdinalIgnoreCase) && lhThermostat.Port == target.Value);
        }
    }
}
