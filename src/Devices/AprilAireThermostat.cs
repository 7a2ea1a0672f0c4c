/*
 * Keeps one TCP link to a single thermostat and mirrors the device's state into the base-class UI
 * fields. Open creates a send queue and a transport. OnConnected waits a settle delay, and then
 * KickOff queues a batch of reads. Every outgoing frame is sequenced and recorded in pending, then
 * sent one at a time by OnTx. Incoming bytes are split into frames and decoded by ReportReceived,
 * and ConfigLoaded announces the device to the hub through onRecover once enough answers have
 * arrived. rxLock guards the receive buffer, the pending table, the sequence counter and the
 * cached values; transportLock guards relinkPending and the retry timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	public class AprilAireThermostat : SOLNOTEC.BaseClass.CPLLCHVACDevice
	{
		public const String cSchedule = "Schedule";
		public const String cHold = "Hold";
		public const String cAway = "Away";
		public const String cVacation = "Vacation";
		public const String cTemporary = "Temporary Hold";
		public const String cEmergencyHeat = "Emergency Heat";
		public const String cCirculate = "Circulate";

		public const int cModeOff = 1;
		public const int cModeHeat = 2;
		public const int cModeCool = 3;
		public const int cModeEmergency = 4;
		public const int cModeAuto = 5;

		/// <summary>
		/// Delay between OnConnected and KickOff.
		/// </summary>
		public const int cSettleSeconds = 2;
		/// <summary>
		/// Pause OnTx takes after each transmit, so consecutive frames leave at least this far
		/// apart.
		/// </summary>
		public const int cSpacingMs = 500;
		/// <summary>
		/// Minimum gap between a close and the next open of the same endpoint; also the transport's
		/// reconnect delay and the delay used by Move and CloseThenSync.
		/// </summary>
		public const int cGapSeconds = 10;
		/// <summary>
		/// Seconds after KickOff before LateCheck runs; twice this long without a ready stream
		/// makes the device unavailable.
		/// </summary>
		public const int cLateSeconds = 20;
		/// <summary>
		/// Seconds of receive silence after which CheckAvailabilityAndReopenIfNecessary marks the
		/// device unavailable and relinks.
		/// </summary>
		public const int cStaleSeconds = 150;

		private readonly SOLNOTECAprilAire hub;

		private readonly object rxLock = new object();
		private readonly object transportLock = new object();
		private readonly List<byte> rxBuffer = new List<byte>();
		/// <summary>
		/// Outstanding requests keyed by sequence number, kept so a nack can resend or report them;
		/// entries leave on a matching response or on a final nack.
		/// </summary>
		private readonly Dictionary<byte, Pending> pending = new Dictionary<byte, Pending>();
		/// <summary>
		/// True while an unlink has been made and RelinkTcp is still due; CloseLink clears it to
		/// cancel that relink.
		/// </summary>
		private Boolean relinkPending;
		private SOLNOTECTcp tcp;
		private PCQueue<byte[]> frames;
		private SOLNOTECTimer settleTimer;
		private SOLNOTECTimer lateTimer;
		private SOLNOTECTimer retryTimer;
		private SOLNOTECTimer reconnectTimer;

		/// <summary>
		/// Reference subscription list: written to status attribute 1 when the device refuses to
		/// read its list or lacks an entry set here, and compared element by element against the
		/// list the device returns.
		/// </summary>
		private static readonly Byte[] cDefaultSubscribe =
		{
			1,0,0,0,0,1,1,1,1,1,1,1,1,0,1,0,1,1,1,0,1,0,1,1,1,1,1,0,0
		};

		/// <summary>
		/// Shared by every instance, so a new object opening the same endpoint still honours the
		/// close gap.
		/// </summary>
		private static readonly Dictionary<String, DateTime> lastCloseAtByEndpoint = new Dictionary<String, DateTime>(); // keyed by host:port; UTC

		/// <summary>
		/// Last sequence number used; Send cycles it through 1..127.
		/// </summary>
		byte seq;
		/// <summary>
		/// Updated for every received chunk; read by the stale check.
		/// </summary>
		DateTime lastReply = DateTime.MinValue;
		DateTime linkStartedAt = DateTime.MinValue;
		/// <summary>
		/// Volatile because the queue thread, timer callbacks and transport callbacks read these
		/// flags without a lock.
		/// </summary>
		volatile Boolean streamReady;
		volatile Boolean linkStopping;
		/// <summary>
		/// The got flags record which getconfig answers have arrived; ConfigLoaded checks them.
		/// </summary>
		Boolean gotMac;
		Boolean gotSettings;
		Boolean gotSetpoints;
		Boolean gotModes;
		Boolean gotThermostatStatus;
		Boolean gotName;
		Boolean subscribeSent;
		/// <summary>
		/// Ensures the getconfig error is raised at most once per instance.
		/// </summary>
		Boolean consoleAlerted;
		/// <summary>
		/// Raw Celsius readings; PopulateReport converts them with ToDisplay.
		/// </summary>
		Double currentC;
		Double outdoorC;

		/// <summary>
		/// The ID is host:port until Populate replaces it with the MAC. The device stays
		/// unavailable until ConfigLoaded completes.
		/// </summary>
		internal AprilAireThermostat(SOLNOTECAprilAire hub, String host, Int32 port)
		{
			this.hub = hub;
			Address = host;
			Port = port;
			ID = String.Format("{0}:{1}", host, port);
			Name = "Thermostat " + host;
			Manufacturer = "April Aire";
			Model = "TRANS0F001";
			hasThermostat = true;
			hasSync = true;
			useSingleSetPoint = false;

			hasCurrentTemp = false;

			isAvailable = false;
		}

		public Int32 Port { get; private set; } = SOLNOTECAprilAire.cDefaultPort;

		/// <summary>
		/// Set only by ConfigLoaded; until then, hub updates are suppressed.
		/// </summary>
		public Boolean isEstablished { get; private set; }

		public Boolean isConnected
		{
			get { return streamReady; }
		}

		public Int32 apiMode { get; private set; }

		public Int32 apiFan { get; private set; }

		public Double heatC { get; private set; }

		public Double coolC { get; private set; }

		public Int32 hold { get; private set; }

		public Int32 modesAllowed { get; private set; }

		public Boolean awayAvailable { get; private set; }

		public Boolean displayCelsius { get; private set; }

		public Int32 heatingStatus { get; private set; }

		public Int32 coolingStatus { get; private set; }

		/// <summary>
		/// True when the reported status value is 2 or more, e.g. 2 is heating and 1 is not.
		/// </summary>
		public Boolean isHeating { get { return heatingStatus >= 2; } }
		public Boolean isCooling { get { return coolingStatus >= 2; } }

		public Boolean fanRunning { get; private set; }

		public Boolean hasOutdoorTemp { get; private set; }

		public Double outdoorTemp { get; private set; }

		public Int32 errorCode { get; private set; }

		internal Boolean discoverRx { get; set; }

		Boolean restored;

		/// <summary>Set by the hub once it has announced this thermostat with onAdd.</summary>
		internal Boolean isRestored()
		{
			return restored;
		}

		internal void setRestored(Boolean value)
		{
			restored = value;
		}

		/// <summary>
		/// ReportReceived compares this string before and after a frame to decide whether to notify
		/// the hub, so only the values included here count as a change.
		/// </summary>
		public override String ToString()
		{
			return String.Format("{0} {1}: ap:{2} aF:{3} hp:{4} cp:{5} h:{6} hs:{7} cs:{8} fr:{9} witch:{10} hasCTemp:{11} cTemp:{15} outTemp:{12} er:{13} ae:{14}",
				base.ToString(), Name, apiMode, apiFan, heatC, coolC, hold, heatingStatus, coolingStatus, fanRunning, humidity, hasCurrentTemp, outdoorTemp, errorCode, isAvailable, currentTemp);
		}

		/* -------- lifecycle -------- */

		internal void Open()
		{
			onConsole?.Invoke(String.Format("Open: opening {0} at {1} port:{2}", Name, Address, Port));

			// A live transport or a retired device means nothing to do.
			if (linkStopping || tcp != null)
				return;

			Double wait = 0;

			lock (lastCloseAtByEndpoint)
			{
				DateTime lastClose;

				// Example: the endpoint closed 4 s ago, so wait = 10 - 4 = 6, and Open reschedules
				// itself in 6 s.
				if (lastCloseAtByEndpoint.TryGetValue(String.Format("{0}:{1}", Address, Port), out lastClose))
					wait = cGapSeconds - (DateTime.UtcNow - lastClose).TotalSeconds;
			}

			// A wait of 0.1 s or less opens at once. A recorded close later than now gives a wait
			// above cGapSeconds, which also opens at once.
			if (wait > 0.1 && wait <= cGapSeconds)
			{
				onConsole?.Invoke(String.Format("Open: {0} spacing ambiguous reconnect by {1}s", Name, wait));

				lock (transportLock)
				{
					retryTimer?.Dispose();
					retryTimer = new SOLNOTECTimer(Open, wait, false, false);
				}

				return;
			}

			// Frames queued by Send are handed to OnTx one at a time on the queue's thread.
			frames = new PCQueue<byte[]>("Thermostat " + Address, System.Threading.ThreadPriority.Normal, 100)
			{
				onDequeued = OnTx,
				onConsole = onConsole,
				onException = onException
			};

			tcp = new SOLNOTECTcp()
			{
				autoReconnect = true,
				reconnectDelay = cGapSeconds,
				onConsole = onConsole,
				onException = onException,
				onRx = OnTcpData,
				onConnected = OnConnected,
				onDisconnected = OnDisconnected
			};

			linkStartedAt = DateTime.UtcNow;

			// Connection results arrive later through OnConnected or OnDisconnected.
			tcp.Link(Address, Port, false);

			// LivenessCheck is scheduled only when the hub sets a positive reconnectSeconds.
			if (hub.reconnectSeconds > 0)
				reconnectTimer = new SOLNOTECTimer(LivenessCheck, hub.reconnectSeconds, true, false);
		}

		internal void SetOnConsole(Action<String> c)
		{
			onConsole = c;

			// Local copies keep a concurrent CloseLink that nulls the fields from causing a null
			// reference between the check and the assignment.
			SOLNOTECTcp tcpRef = tcp;
			PCQueue<byte[]> framesRef = frames;

			if (tcpRef != null) tcpRef.onConsole = c;
			if (framesRef != null) framesRef.onConsole = c;
		}

		internal void Retire()
		{
			onConsole?.Invoke("Retire: retiring " + Name + " because the hub is disposing");
			// linkStopping is set first and never cleared, so Open, Move, Send and the callbacks
			// refuse further work after retirement.
			linkStopping = true;
			CloseLink();
		}

		internal void CloseLink()
		{
			onConsole?.Invoke("CloseLink: closing stream for " + Name);
			// Cleared first so Send and OnTx stop using the transport before it is disposed.
			streamReady = false;

			PCQueue<byte[]> framesRef;

			lock (transportLock)
			{
				// Cancels any relink that CloseThenSync scheduled.
				relinkPending = false;
				retryTimer?.Dispose();
				retryTimer = null;
			}

			settleTimer?.Dispose();
			lateTimer?.Dispose();
			reconnectTimer?.Dispose();

			SOLNOTECTcp tcpRef = tcp;
			framesRef = frames;
			// Fields are nulled before disposing, so a later Open sees no transport and builds
			// fresh ones.
			tcp = null;
			frames = null;

			tcpRef?.Dispose();
			framesRef?.Dispose();

			// The close time is recorded only when a transport existed; Open uses it to space the
			// next connection.
			if (tcpRef != null)
			{
				lock (lastCloseAtByEndpoint)
					lastCloseAtByEndpoint[String.Format("{0}:{1}", Address, Port)] = DateTime.UtcNow;
			}

			MakeUnavailable();
		}

		internal void Move(String host, Int32 port)
		{
			onConsole?.Invoke(String.Format("Move: moving {0} to address:{1} port:{2}", Name, host, port));
			if (linkStopping) return;

			// Open returns early while a transport exists, so the new endpoint takes effect only
			// once the current link has been closed.
			Address = host;
			Port = port;

			lock (transportLock)
			{
				retryTimer?.Dispose();
				retryTimer = new SOLNOTECTimer(Open, cGapSeconds, false, false);
			}
		}

		private void OnConnected()
		{
			onConsole?.Invoke("OnConnected: " + Name + " transport is connected; waiting for getconfig");

			if (linkStopping) return;

			// Bytes, sequences and subscription state from the previous connection are discarded
			// so that they are not matched against replies on the new one.
			lock (rxLock)
			{
				rxBuffer.Clear();
				pending.Clear();
				subscribeSent = false;
				lastReply = DateTime.UtcNow;
				streamReady = true;
			}

			frames?.Clear();

			lateTimer?.Dispose();
			settleTimer?.Dispose();

			// Reads start only after the settle delay.
			settleTimer = new SOLNOTECTimer(KickOff, cSettleSeconds, false, false);
		}

		private void OnDisconnected()
		{
			onConsole?.Invoke("OnDisconnected: stream lost for " + Name);
			streamReady = false;

			settleTimer?.Dispose();
			lateTimer?.Dispose();

			MakeUnavailable();
		}

		private void MakeUnavailable()
		{
			onConsole?.Invoke("MakeUnavailable: making " + Name + " unavailable");
			// Only a change from available to unavailable is reported, and the hub hears of it
			// only after the device is established.
			if (!isAvailable) return;

			isAvailable = false;

			if (isEstablished)
				hub.onUpdateThermostat(this);
		}

		private void KickOff()
		{
			onConsole?.Invoke("KickOff: kicking off parallel getconfig for " + Name);
			if (linkStopping || !streamReady) return;

			// Nine reads are queued at once. Replies may come in any order, and ReportReceived
			// calls ConfigLoaded after each one.
			Read(AprilAireProtocol.cIdentification, 2);

			Read(AprilAireProtocol.cIdentification, 5);
			Read(AprilAireProtocol.cSetup, 1);

			Read(AprilAireProtocol.cControl, 7);
			Read(AprilAireProtocol.cControl, 1);
			Read(AprilAireProtocol.cSensors, 2);

			Read(AprilAireProtocol.cStatus, 6);
			Read(AprilAireProtocol.cScheduling, 4);

			Read(AprilAireProtocol.cStatus, 1);

			lateTimer?.Dispose();

			// Restarted each time, so LateCheck runs cLateSeconds after the latest KickOff.
			lateTimer = new SOLNOTECTimer(LateCheck, cLateSeconds, false, false);
		}

		private void LateCheck()
		{
			onConsole?.Invoke("LateCheck: checking getconfig for " + Name);
			if (linkStopping || !streamReady) return;

			// Enables notifications without writing the default list, unless a subscription step
			// already ran on this connection.
			KeepSubscribed(false);

			if (isEstablished) return;

			// Accepts a partial configuration: only the MAC and setpoints are required.
			ConfigLoaded(true);

			if (isEstablished || consoleAlerted) return;
			consoleAlerted = true;

			hub.onError?.Invoke(String.Format("April Aire thermostat has not reached product getconfig at {0}:{1}", Address, Port));
		}

		private void LivenessCheck()
		{
			onConsole?.Invoke("LivenessCheck: checking getconfig for " + Name);
			// Forces an unlink and relink each time it runs while the stream is ready.
			if (streamReady) CloseThenSync();
		}

		private void CloseThenSync()
		{
			onConsole?.Invoke("CloseThenSync: closing then syncing " + Name);
			lock (transportLock)
			{
				SOLNOTECTcp linkRef = tcp;

				// relinkPending stops a second CloseThenSync from overlapping one already
				// waiting to relink. The transport object is kept and only unlinked and relinked.
				if (linkStopping || linkRef == null || relinkPending)
					return;

				relinkPending = true;
				// Marked not ready before unlinking, so sends stop and the stale timer restarts
				// from now.
				streamReady = false;
				linkStartedAt = DateTime.UtcNow;

				linkRef.UnLink();

				retryTimer?.Dispose();
				// Relinking waits cGapSeconds, matching the spacing Open keeps between close and
				// open.
				retryTimer = new SOLNOTECTimer(RelinkTcp, cGapSeconds, false, false);
			}
		}

		private void RelinkTcp()
		{
			onConsole?.Invoke("RelinkTcp: relinking " + Name);
			lock (transportLock)
			{
				SOLNOTECTcp linkRef = tcp;

				// A CloseLink in the meantime clears relinkPending, so a pending relink after
				// close does nothing.
				if (!relinkPending)
					return;
				// Cleared before linking so that a second RelinkTcp callback does nothing.
				relinkPending = false;

				if (!linkStopping && linkRef != null)
					linkRef.Link(Address, Port, false);
			}
		}

		/// <summary>
		/// Returns false when there is no transport. When the stream is not ready, the device is
		/// made unavailable only after 2 × 20 = 40 s since linkStartedAt. When the stream is silent
		/// for more than 150 s, it is made unavailable and relinked. Otherwise a sensor read serves
		/// as a keepalive whose reply refreshes lastReply.
		/// </summary>
		internal Boolean CheckAvailabilityAndReopenIfNecessary()
		{
			onConsole?.Invoke("CheckAvailabilityAndReopenIfNecessary: checking availability for " + Name);
			if (linkStopping || tcp == null)
				return false;

			DateTime now = DateTime.UtcNow;

			if (!streamReady)
			{
				if ((now - linkStartedAt).TotalSeconds > cLateSeconds * 2)
					MakeUnavailable();

				return isAvailable;
			}

			DateTime silence;

			lock (rxLock)
				silence = lastReply;

			if ((now - silence).TotalSeconds > cStaleSeconds)
			{
				MakeUnavailable();
				CloseThenSync();

				return false;
			}

			Read(AprilAireProtocol.cSensors, 2);

			return isAvailable;
		}

		/// <summary>
		/// A read request carries an empty payload.
		/// </summary>
		private void Read(Byte domain, Byte attribute)
		{
			Send(AprilAireProtocol.cReadRequest, domain, attribute, new Byte[0]);
		}

		private Boolean Write(Byte domain, Byte attribute, Byte[] list)
		{
			return Send(AprilAireProtocol.cWrite, domain, attribute, list);
		}

		/// <summary>
		/// Returns true only when the frame was queued, not when it was sent or acknowledged. When
		/// a write is refused while established, the hub is given the current cached state again.
		/// </summary>
		private Boolean Send(Byte action, Byte domain, Byte attribute, Byte[] list)
		{
			onConsole?.Invoke(String.Format("Send: sending to {0} action:{1} domain:{2} attribute:{3} bytes:{4}",
				Name, action, domain, attribute, BitConverter.ToString(list ?? new Byte[0])));

			PCQueue<byte[]> transportFrames = frames;

			if (!streamReady || linkStopping || transportFrames == null)
			{
				onConsole?.Invoke("Send: " + Name + " refused send; stream not established");

				if (action == AprilAireProtocol.cWrite && isEstablished)
					hub.onUpdateThermostat(this);

				return false;
			}

			Byte[] frame;

			lock (rxLock)
			{
				// Cycles through 1..127: 0 becomes 1, 126 becomes 127, and 127 becomes 1, so it
				// never reaches the 128-and-up range that ReportReceived ignores.
				seq = (Byte)((seq % 127) + 1);
				frame = AprilAireProtocol.frame(seq, action, domain, attribute, list);
				// which packs the domain into the high byte and the attribute into the low byte,
				// e.g. domain 7 and attribute 1 give 0x0701, the form Rejected switches on.
				pending[seq] = new Pending() { frame = frame, action = action, which = domain << 8 | attribute };
			}

			if (transportFrames.TryEnqueue(frame))
				return true;

			onConsole?.Invoke("Send: " + Name + " enqueue failed, stream not established");

			return false;
		}

		private void OnTx(Byte[] frame)
		{
			onConsole?.Invoke("OnTx: " + Name + " transmit frame:" + BitConverter.ToString(frame) + " dequeued");

			SOLNOTECTcp tcpRef = tcp;

			// Frames dequeued while the stream is down are dropped rather than held.
			if (tcpRef == null || !streamReady || linkStopping)
				return;

			if (!tcpRef.TxSend(frame))
				onConsole?.Invoke("OnTx: " + Name + " transmit failed, stream not established");

			// Sleeping on the queue thread holds back the next dequeue for cSpacingMs.
			System.Threading.Thread.Sleep(cSpacingMs);
		}

		private void OnTcpData(Byte[] data)
		{
			onConsole?.Invoke(String.Format("OnTcpData: {0} received size {1}", Name, data.Length));

			try
			{
				List<AprilAireFrame> frames;

				lock (rxLock)
				{
					// Chunks accumulate so that frames split across reads can be reassembled.
					rxBuffer.AddRange(data);
					frames = AprilAireProtocol.split(rxBuffer);

					// Bounds memory: more than 2048 bytes left over after splitting are discarded.
					if (rxBuffer.Count > 2048)
						rxBuffer.Clear();

					lastReply = DateTime.UtcNow;
				}

				// Frames are handled outside rxLock, so hub callbacks made by the handlers do not
				// run under the receive lock.
				foreach (AprilAireFrame f in frames)
					OnRxFrame(f);
			}
			catch (Exception ex)
			{
				onException?.Invoke("OnTcpData: " + Name + " received malformed data", ex);
			}
		}

		private void OnRxFrame(AprilAireFrame f)
		{
			onConsole?.Invoke(String.Format("OnRxFrame: {0} frame:{1}", Name, f));

			// Actions other than a nack, a read response or a change-of-state notification are
			// ignored.
			if (f.isNack)
				Rejected(f);

			else if (f.Action == AprilAireProtocol.cReadResponse || f.Action == AprilAireProtocol.cCos)
				ReportReceived(f);
		}

		private void Rejected(AprilAireFrame nack)
		{
			onConsole?.Invoke(String.Format("Rejected: {0} rejected nack:{1}", Name, nack));

			Pending p;
			Boolean requeue = false;

			lock (rxLock)
			{
				if (!pending.TryGetValue(nack.Sequence, out p))
					return;

				// Statuses 1, 3 and 9 resend the same frame with the same sequence at most twice:
				// attempt goes 0 to 1, then 1 to 2, and the third such nack removes the entry. Any
				// other status removes it at once.
				requeue = (nack.Status == 1 || nack.Status == 3 || nack.Status == 9) && p.attempt < 2;
				if (requeue) p.attempt++; else pending.Remove(nack.Sequence);
			}

			if (requeue)                                        // explicit back-pressure, bounded
			{
				frames?.TryEnqueue(p.frame);
				return;
			}

			switch (p.which)                                    // explicit refusal means the requested value was not applied
			{
				// Only a refused read of the list writes the default list; a refused write of it
				// is not retried.
				case 0x0701:                                    // subscription list read refused: write the default list
					if (p.action == AprilAireProtocol.cReadRequest)
						KeepSubscribed(true);
					break;

				// Refusals for these two attributes are ignored.
				case 0x0702:
					break;

				case 0x0805:
					break;

				default:
					if (p.action == AprilAireProtocol.cWrite)
					{
						// The message says last-good value restored because onUpdateThermostat
						// republishes the cached state. The optimistic Change has already applied
						// the value, so the readback that follows must correct it.
						hub.onError?.Invoke(Name + " command was rejected by the April Aire device: " + AaStatus(nack.Status) + " (last-good value restored)");

						if (isEstablished)
							hub.onUpdateThermostat(this);
					}
					break;
			}
		}

		/// <summary>
		/// Turns a nack status into text for the hub error message only.
		/// </summary>
		private static String AaStatus(Byte status)
		{
			switch (status)
			{
				case 3: return "no error";
				case 8: return "data incorrect length";
				case 9: return "data type mismatch";
				case 10: return "invalid value";
				case 16: return "memory";
				case 17: return "read only";
				case 18: return "system busy";
				default: return String.Format("status {0}", status);
			}
		}

		/// <summary>
		/// Reads up to length bytes from start and stops at the first zero byte. Example: 20 bytes,
		/// start 8, length 15 gives count = min(15, 12) = 12; a zero at index 14 shortens it to 6.
		/// Data no longer than start gives an empty string.
		/// </summary>
		private static String Text(Byte[] data, Int32 start, Int32 length)
		{
			if (data.Length <= start) return String.Empty;

			Int32 count = Math.Min(length, data.Length - start);
			Int32 nul = Array.IndexOf(data, (Byte)0, start, count);

			if (nul >= 0) count = nul - start;

			return System.Text.Encoding.ASCII.GetString(data, start, count).Trim();
		}

		/// <summary>
		/// Maps the product byte to the label stored in Model; unlisted codes keep their number in
		/// the text.
		/// </summary>
		private static String Brand(Byte code)
		{
			switch (code)
			{
				case 0: return "generic";
				case 1: return "Honeywell";
				case 2: return "Carrier";
				case 3: return "Bryant";
				case 4: return "ICP";
				case 5: return "Lennox";
				case 6: return "Bosch";
				case 7: return "Daikin";
				case 14: return "Emerson";
				case 28: return "Venstar";
				default: return String.Format("April Aire code {0}", code);
			}
		}

		/// <summary>
		/// throughFault relaxes the requirements to the MAC and setpoints alone. The isEstablished
		/// check makes the setup run only once, which matters because Populate adds to the mode
		/// dictionaries with Add.
		/// </summary>
		private void ConfigLoaded(Boolean throughFault)
		{
			onConsole?.Invoke(String.Format("ConfigLoaded: {0} throughFault:{1}", Name, throughFault));

			lock (rxLock)
			{
				if (isEstablished)
					return;

				if (!gotMac || !gotSetpoints)
					return;

				if (!throughFault && (!gotSettings || !gotModes || !gotThermostatStatus || !gotName))
					return;

				Populate();
				PopulateReport();
				isAvailable = true;
				isEstablished = true;
			}

			// Called outside rxLock, once the state is populated and marked available.
			hub.onRecover(this);
		}

		private void KeepSubscribed(Boolean first)
		{
			onConsole?.Invoke(String.Format("KeepSubscribed: {0} first:{1}", Name, first));

			lock (rxLock)
			{
				// subscribeSent is reset on every connect, so this runs at most once per
				// connection.
				if (subscribeSent)
					return;

				subscribeSent = true;
			}

			// first writes the default subscription list before enabling notifications.
			if (first)
				Write(AprilAireProtocol.cStatus, 1, cDefaultSubscribe);

			Write(AprilAireProtocol.cStatus, 2, new Byte[] { 1 });
		}

		private void ReportReceived(AprilAireFrame f)
		{
			String before = ToString();
			// Captured before processing, because PopulateReport below sets isAvailable back to
			// true.
			Boolean recovering = isEstablished && !isAvailable;

			Boolean rereadSetpoints = false;
			Boolean migrationProbe = false;
			Boolean newSubscription = false;
			Boolean notificationReceived = false;
			Int32 newFault = 0;

			lock (rxLock)
			{
				// Only sequences below 128, the range Send uses, clear a pending entry.
				if (f.Sequence < 128)
					pending.Remove(f.Sequence);

				Int32 which = f.Domain << 8 | f.Attribute;

				switch (which)
				{
					case 0x0802:                                // MAC address
						if (f.Data.Length >= 6)
						{
							// Six bytes become twelve hex digits, e.g. 0x00 and 0x1A start the
							// string as "001A".
							MAC = String.Concat(f.Data.Take(6).Select(w => w.ToString("X2")));
							gotMac = true;
						}
						break;

					case 0x0801:                                // product information
						if (f.Data.Length >= 5)
						{
							Model = Brand(f.at(4));
							// Bytes 1 and 2 form the version, e.g. 3 and 7 give "v3.7".
							FirmwareVersion = String.Format("v{0}.{1}", f.at(1), f.at(2));
						}
						break;

					case 0x0804:
					case 0x0805:                                // display name

						gotName = true;

						// Up to 15 bytes from offset 8; an empty name keeps the current one.
						String name = Text(f.Data, 8, 15);

						if (name != String.Empty)
							Name = name;
						break;

					case 0x0101:                                // settings
						displayCelsius = f.at(2) == 1;
						awayAvailable = f.at(26) == 1;
						gotSettings = true;
						break;

					case 0x0201:                                // mode, fan and setpoints
						// A zero byte means no value, so the cached value is kept. gotSetpoints
						// needs a nonzero mode at some point.
						if (f.at(0) != 0) apiMode = f.at(0);
						if (f.at(1) != 0) apiFan = f.at(1);
						if (f.at(2) != 0) heatC = AprilAireProtocol.decodeTemp(f.at(2));
						if (f.at(3) != 0) coolC = AprilAireProtocol.decodeTemp(f.at(3));
						gotSetpoints = apiMode != 0;
						// A change notification that reports mode off triggers a fresh read of the
						// same attribute.
						rereadSetpoints = f.Action == AprilAireProtocol.cCos && f.at(0) == cModeOff;
						break;

					case 0x0207:                                // modes allowed
						modesAllowed = f.at(0);
						gotModes = true;
						break;

					case 0x0304:                                // hold
						hold = f.at(0);
						break;

					case 0x0502:                                // sensors
						// Each sensor is a status byte followed by a value, and status 0 means the
						// value is present.
						hasCurrentTemp = f.Data.Length >= 2 && f.at(0) == 0;
						if (hasCurrentTemp)
							currentC = AprilAireProtocol.decodeTemp(f.at(1));

						hasOutdoorTemp = f.Data.Length >= 4 && f.at(2) == 0;
						if (hasOutdoorTemp)
							outdoorC = AprilAireProtocol.decodeTemp(f.at(3));

						// Humidity is accepted only up to 100. hasHumidity is set only before
						// establishment, so the capability is fixed during setup.
						if (f.Data.Length >= 6 && f.at(4) == 0 && f.at(5) <= 100)
						{
							if (!isEstablished)
								hasHumidity = true;

							humidity = f.at(5);
						}
						gotThermostatStatus = true;
						break;

					case 0x0706:                                // thermostat status
						heatingStatus = f.at(0);
						coolingStatus = f.at(1);
						fanRunning = f.at(3) == 1;
						break;

					case 0x0701:                                // notification subscription list

						if (f.Action == AprilAireProtocol.cReadResponse)
						{
							migrationProbe = true;

							for (Int32 i = 0; i < cDefaultSubscribe.Length; i++)
							{
								// Any entry set in the reference list but not equal to 1 in the
								// device's list leads to the default list being written.
								if (cDefaultSubscribe[i] == 1 && f.at(i) != 1)
									newSubscription = true;
							}
						}
						break;

					case 0x0702:                                // notifications
						gotName = true;
						notificationReceived = true;
						break;

					case 0x0708:                                // error code
						// Only a change to a nonzero code is reported; a return to 0 updates
						// errorCode silently.
						if (f.at(0) != errorCode)
							newFault = f.at(0);
						errorCode = f.at(0);
						break;
				}

				PopulateReport();
			}

			if (rereadSetpoints)
				Read(AprilAireProtocol.cControl, 1);

			// A device that was established but unavailable re-enables notifications as soon as
			// any frame arrives.
			if (recovering)
				sync();

			if (migrationProbe)
				KeepSubscribed(newSubscription);

			if (newFault != 0)
				hub.onError?.Invoke(String.Format("{0} device fault: {1}", Name, newFault));

			// Before establishment the hub is not notified; ConfigLoaded is tried after every
			// frame instead.
			if (!isEstablished)
			{
				ConfigLoaded(false);
				return;
			}

			if (notificationReceived || ToString() != before)
				hub.onUpdateThermostat(this);
		}

		private void Populate()
		{
			onConsole?.Invoke(String.Format("Populate: {0} modesAllowed:{1} displayCelsius:{2} awayAvailable:{3}", Name, modesAllowed, displayCelsius, awayAvailable));

			// From here on, the device is identified by its MAC rather than host:port.
			ID = MAC;
			SerialNumber = MAC;
			isCentigrade = displayCelsius;

			modes.Add(ModeName(cModeOff), cModeOff.ToString());

			// 1 offers heat, 2 offers cool, 3 or 4 offer both, and any other value, 0 included,
			// adds auto as well. Off is always offered; emergency heat never is.
			switch (modesAllowed)
			{
				case 1:
					modes.Add(ModeName(cModeHeat), cModeHeat.ToString());
					break;
				case 2:
					modes.Add(ModeName(cModeCool), cModeCool.ToString());
					break;
				case 3:
				case 4:
					modes.Add(ModeName(cModeHeat), cModeHeat.ToString());
					modes.Add(ModeName(cModeCool), cModeCool.ToString());
					break;
				default:
					modes.Add(ModeName(cModeHeat), cModeHeat.ToString());
					modes.Add(ModeName(cModeCool), cModeCool.ToString());
					modes.Add(ModeName(cModeAuto), cModeAuto.ToString());
					break;
			}

			fanModes.Add(FanName(2), "2");
			fanModes.Add(FanName(1), "1");
			fanModes.Add(FanName(3), "3");

			// Hold value 1 is never offered. Value 3 is offered only when the settings reported it
			// as available.
			smartModes.Add(HoldName(0), "0");
			smartModes.Add(HoldName(2), "2");

			if (awayAvailable)
				smartModes.Add(HoldName(3), "3");

			smartModes.Add(HoldName(4), "4");

			// Ranges and steps follow the display unit chosen by the device's settings.
			Double step = isCentigrade ? 0.5 : 1.0;

			heat.min = isCentigrade ? 4.5 : 40.0;
			heat.max = isCentigrade ? 32.0 : 90.0;
			heat.step = step;

			cool.min = isCentigrade ? 10.0 : 50.0;
			cool.max = isCentigrade ? 37.0 : 99.0;
			cool.step = step;

			auto.min = heat.min;
			auto.max = cool.max;
			auto.step = step;
		}

		internal Double ToDisplay(Double celsiusValue)
		{
			// Fahrenheit is rounded to a whole degree, e.g. 21.5 °C gives 70.7, shown as 71.
			if (!isCentigrade)
				return Math.Round(celsiusValue * 9.0 / 5.0 + 32.0, MidpointRounding.AwayFromZero);

			return celsiusValue;
		}

		internal Double ToApi(Double value)
		{
			// Rounds to the nearest half degree Celsius, e.g. 71 °F gives 21.67 °C; doubled that
			// is 43.33, which rounds to 43, giving 21.5.
			return Math.Round((isCentigrade ? value : (value - 32.0) * 5.0 / 9.0) * 2.0, MidpointRounding.AwayFromZero) / 2.0;
		}

		internal static String ModeName(Int32 mode)
		{
			switch (mode)
			{
				case cModeOff: return "Off";
				case cModeHeat: return "Heat";
				case cModeCool: return "Cool";
				case cModeEmergency: return cEmergencyHeat;
				case cModeAuto: return "Auto";
				default: return String.Empty;
			}
		}

		private static String FanName(Int32 fan)
		{
			switch (fan)
			{
				case 1: return "On";
				case 2: return "Auto";
				case 3: return cCirculate;
				default: return String.Empty;
			}
		}

		private static String HoldName(Int32 holdValue)
		{
			switch (holdValue)
			{
				case 1: return cTemporary;
				case 2: return cHold;
				case 3: return cAway;
				case 4: return cVacation;
				default: return cSchedule;
			}
		}

		/* -------- primary data mapping -> U/I ports -------- */

		private void PopulateReport()
		{
			onConsole?.Invoke("PopulateReport: populating report for " + Name);

			isAvailable = true;

			acMode = apiMode.ToString();                                // 1=off 2=heat 3=cool 4=em-heat 5=auto
			isOn = apiMode > cModeOff;

			currentMode = ModeName(apiMode);
			currentFanMode = FanName(apiFan);
			currentSmart = HoldName(hold);

			if (heatC != 0)
				heat.value = ToDisplay(heatC);

			if (coolC != 0)
				cool.value = ToDisplay(coolC);

			switch (apiMode)
			{
				case cModeCool:
					auto.value = cool.value;
					break;
				case cModeAuto:
					// Auto shows the midpoint of the band, e.g. heat 20 and cool 24 give 22 °C
					// before conversion.
					auto.value = ToDisplay((heatC + coolC) / 2.0);
					break;
				default:
					auto.value = heat.value;
					break;
			}

			if (hasCurrentTemp)
				currentTemp = ToDisplay(currentC);

			if (hasOutdoorTemp)
				outdoorTemp = ToDisplay(outdoorC);
		}

		/// <summary>
		/// Applies the commanded value to the cache and the UI at once, under rxLock so it cannot
		/// interleave with frame processing; the readback that follows replaces it with what the
		/// device holds.
		/// </summary>
		private void Change(Action change)
		{
			onConsole?.Invoke("Change: changing " + Name);
			lock (rxLock)
			{
				change();
				PopulateReport();
			}
		}

		/* -------- U/I command ports -> framed writes -------- */

		public override void sendModeCommand(String mode)
		{
			onConsole?.Invoke("sendModeCommand: sending mode command for " + Name + " with mode:" + mode);

			// Names not in the dictionary built by Populate are ignored, as are names sent before
			// Populate has run.
			if (!modes.TryGetValue(mode ?? String.Empty, out String numeric))
				return;

			// Only the mode byte is set; the fan and setpoint bytes are sent as 0. The cache
			// changes only when the write was queued.
			if (!Write(AprilAireProtocol.cControl, 1, new Byte[] { Byte.Parse(numeric), 0, 0, 0 }))
				return;

			Change(() => apiMode = int.Parse(numeric));

			Read(AprilAireProtocol.cControl, 1);                    // readback is the acknowledgement
		}

		public override void sendFanCommand(String command)
		{
			onConsole?.Invoke("sendFanCommand: sending fan command for " + Name + " with command:" + command);

			if (!fanModes.TryGetValue(command ?? String.Empty, out String numeric))
				return;

			if (!Write(AprilAireProtocol.cControl, 1, new Byte[] { 0, Byte.Parse(numeric), 0, 0 }))
				return;

			Change(() => apiFan = int.Parse(numeric));

			Read(AprilAireProtocol.cControl, 1);
		}

		public override void sendSmartCommand(String command)
		{
			onConsole?.Invoke("sendSmartCommand: sending smart command for " + Name + " with command:" + command);

			if (!smartModes.TryGetValue(command ?? String.Empty, out String numeric))
				return;

			// The hold value goes in the first of ten bytes; the rest are zero.
			if (!Write(AprilAireProtocol.cScheduling, 4, new Byte[] { Byte.Parse(numeric), 0, 0, 0, 0, 0, 0, 0, 0, 0 }))
				return;

			Change(() => hold = int.Parse(numeric));

			Read(AprilAireProtocol.cScheduling, 4);                 // readback acknowledges the sub-element
		}

		private void Setpoint(Double? heat, Double? cool)
		{
			onConsole?.Invoke(String.Format("Setpoint: setting for {0} heat:{1} cool:{2}", Name, heat, cool));

			Byte h = heat.HasValue ? AprilAireProtocol.encodeTemp(ToApi(heat.Value)) : (Byte)0;
			Byte c = cool.HasValue ? AprilAireProtocol.encodeTemp(ToApi(cool.Value)) : (Byte)0;

			// A zero byte leaves that setpoint out, so a call that encodes to zero for both sends
			// nothing.
			if (h == 0 && c == 0) return;

			if (!Write(AprilAireProtocol.cControl, 1, new Byte[] { 0, 0, h, c }))
				return;

			// The cache is filled by decoding the bytes that were sent, so it carries the same
			// rounding as the write.
			Change(() => 
			{ 
				if (h != 0) heatC = AprilAireProtocol.decodeTemp(h); 
				if (c != 0) coolC = AprilAireProtocol.decodeTemp(c); 
			});

			Read(AprilAireProtocol.cControl, 1);
		}

		public override void setHeatTemp(Double temp)
		{
			onConsole?.Invoke(String.Format("setHeatTemp: updating for {0} the heat temperature: {1}", Name, temp));

			Setpoint(temp, null);
		}

		public override void setCoolTemp(Double temp)
		{
			onConsole?.Invoke(String.Format("setCoolTemp: updating for {0} the cool temperature: {1}", Name, temp));

			Setpoint(null, temp);
		}

		public override void setAutoTemp(Double temp)
		{
			onConsole?.Invoke(String.Format("setAutoTemp: updating for {0} the auto temperature: {1} by {2}", Name, temp, apiMode));

			switch (apiMode)
			{
				case cModeCool:
					setCoolTemp(temp);
					break;
				// Example in °F: heat 68 and cool 74 give a width of 6, so a request of 72 writes
				// 69 and 75. In °C with a 0.5 band, the width is raised to 1, so 22 writes 21.5
				// and 22.5.
				case cModeAuto:                              // centre the band on the requested value, keeping its current width
					Double width = Math.Max(cool.value - heat.value, isCentigrade ? 1 : 2);
					Double low = isCentigrade ? temp - width / 2 : Math.Round(temp - width / 2, MidpointRounding.AwayFromZero);

					Setpoint(low, low + width);
					break;
				default:
					setHeatTemp(temp);
					break;
			}
		}

		public override void sync()
		{
			onConsole?.Invoke("sync: updating for " + Name + " by operation getconfig");

			// The same notification-enable write that KeepSubscribed ends with.
			Write(AprilAireProtocol.cStatus, 2, new Byte[] { 1 });
		}

		/// <summary>
		/// One outstanding request: the frame is kept for resending, which holds the packed domain
		/// and attribute, and attempt counts the resends already made.
		/// </summary>
		private sealed class Pending
		{
			public Byte[] frame;
			public Byte action;
			public Int32 which;
			public Int32 attempt;
		}
	}
}
