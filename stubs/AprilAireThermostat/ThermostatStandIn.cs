// Stand-in for an AprilAire thermostat, a device that can't be had here. It listens on
// 127.0.0.1, takes each connection on its own and speaks the driver's protocol, framed with the
// library's AprilAireProtocol. It holds one thermostat's state and computes every answer from it.
// Run: dotnet run --project stubs/AprilAireThermostat -- <port> [C|F] [MAC]
// then type "temp <°C>", "humidity <%>" or "fault <code>" to change what it measures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Devices;

namespace SOLNOTEC.Stubs
{
    public class ThermostatStandIn
    {
        public const byte cStatusInvalid = 10;

        public int port;
        public bool celsius;
        public byte[] mac;
        public string name;
        public int mode = AprilAireThermostat.cModeHeat;
        public int fan = 2;
        public double heat = 20.0;
        public double cool = 24.0;
        public int hold;
        public double indoor = 21.0;
        public double outdoor = 5.0;
        public int humidity = 40;
        public int fault;
        /// <summary>Connections taken and writes stored, so a caller can see what reached the unit.</summary>
        public int connections;
        public int writes;

        private readonly object mLock = new object();
        private readonly List<TcpClient> mClients = new List<TcpClient>();
        private readonly HashSet<TcpClient> mNotified = new HashSet<TcpClient>();
        private byte[] mSubscription = new byte[29];
        private byte mCosSequence = 127;
        private TcpListener mListener;

        public ThermostatStandIn(int port, bool celsius, string mac)
        {
            this.port = port;
            this.celsius = celsius;
            this.mac = string.IsNullOrEmpty(mac) ? null : Convert.FromHexString(mac);
        }

        public static void Main(string[] args)
        {
            ThermostatStandIn lhUnit = new ThermostatStandIn(int.Parse(args[0]), args.Length > 1 && args[1].ToUpper() == "C", args.Length > 2 ? args[2] : null);
            lhUnit.Start();
            Console.WriteLine("AprilAire thermostat stand-in {0} listening on 127.0.0.1:{1}", Convert.ToHexString(lhUnit.mac), lhUnit.port);
            string lhLine;
            while ((lhLine = Console.ReadLine()) != null)
                Console.WriteLine(lhUnit.Type(lhLine) ? "ok" : "expect: temp <C> | humidity <%> | fault <code>");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1:port; port 0 takes a free one, kept for a later Start.</summary>
        public void Start()
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mListener.Start();
            port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            mac = mac ?? new byte[] { 0x02, 0, 0, 0, (byte)(port >> 8), (byte)port };
            name = name ?? "Stand-in " + port;
            new Thread(accept) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and drops every connection, as a unit that loses power.</summary>
        public void Stop()
        {
            mListener.Stop();
            lock (mLock)
            {
                foreach (TcpClient lhClient in mClients)
                    lhClient.Close();
                mClients.Clear();
                mNotified.Clear();
            }
        }

        /// <summary>A typed line: "temp &lt;°C&gt;", "humidity &lt;%&gt;" or "fault &lt;code&gt;".</summary>
        public bool Type(string line)
        {
            string[] lhWords = (line ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (lhWords.Length != 2 || !double.TryParse(lhWords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lhValue))
                return false;
            lock (mLock)
            {
                switch (lhWords[0])
                {
                    case "temp":
                        indoor = lhValue;
                        notify(5, 2);
                        notify(7, 6);
                        return true;
                    case "humidity":
                        humidity = (int)lhValue;
                        notify(5, 2);
                        return true;
                    case "fault":
                        fault = (int)lhValue;
                        notify(7, 8);
                        return true;
                }
            }
            return false;
        }

        private void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient lhClient = mListener.AcceptTcpClient();
                    lock (mLock)
                    {
                        mClients.Add(lhClient);
                        connections++;
                    }
                    new Thread(() => serve(lhClient)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stop closed the listener.
            }
        }

        private void serve(TcpClient client)
        {
            List<byte> lhBuffer = new List<byte>();
            byte[] lhChunk = new byte[1024];
            try
            {
                int lhCount;
                while ((lhCount = client.GetStream().Read(lhChunk, 0, lhChunk.Length)) > 0)
                {
                    lhBuffer.AddRange(lhChunk.Take(lhCount));
                    foreach (AprilAireFrame lhFrame in AprilAireProtocol.split(lhBuffer))
                    {
                        lock (mLock)
                            answer(client, lhFrame);
                    }
                }
            }
            catch (Exception)
            {
                // The driver or Stop closed the connection.
            }
            lock (mLock)
            {
                mClients.Remove(client);
                mNotified.Remove(client);
            }
            client.Close();
        }

        /// <summary>Must run under mLock.</summary>
        private void answer(TcpClient client, AprilAireFrame request)
        {
            if (request.Action == AprilAireProtocol.cReadRequest)
            {
                byte[] lhData = read(request.Domain, request.Attribute);
                if (lhData != null)
                    send(client, AprilAireProtocol.frame(request.Sequence, AprilAireProtocol.cReadResponse, request.Domain, request.Attribute, lhData));
                return;
            }
            if (request.Action != AprilAireProtocol.cWrite)
                return;
            switch (request.Domain << 8 | request.Attribute)
            {
                case 0x0201:
                    double? lhHeat = request.at(2) != 0 ? AprilAireProtocol.decodeTemp(request.at(2)) : (double?)null;
                    double? lhCool = request.at(3) != 0 ? AprilAireProtocol.decodeTemp(request.at(3)) : (double?)null;
                    if (lhHeat < 4.5 || lhHeat > 32.0 || lhCool < 10.0 || lhCool > 37.0)
                    {
                        // A NACK carries the action and a status octet only.
                        byte[] lhNack = { AprilAireProtocol.cRevision, request.Sequence, 0, 2, AprilAireProtocol.cNack, cStatusInvalid, 0 };
                        lhNack[6] = AprilAireProtocol.crc(lhNack, 0, 6);
                        send(client, lhNack);
                        return;
                    }
                    mode = request.at(0) != 0 ? request.at(0) : mode;
                    fan = request.at(1) != 0 ? request.at(1) : fan;
                    heat = lhHeat ?? heat;
                    cool = lhCool ?? cool;
                    break;
                case 0x0304:
                    hold = request.at(0);
                    break;
                case 0x0701:
                    mSubscription = request.Data;
                    break;
                case 0x0702:
                    if (request.at(0) != 1)
                        break;
                    // Notifications on: the state goes out as change notifications, ending with
                    // (7,2) itself.
                    mNotified.Add(client);
                    foreach (byte[] lhWhich in new[] { new byte[] { 2, 1 }, new byte[] { 3, 4 }, new byte[] { 5, 2 }, new byte[] { 7, 6 }, new byte[] { 7, 8 }, new byte[] { 7, 2 } })
                        send(client, cos(lhWhich[0], lhWhich[1]));
                    break;
                default:
                    return;
            }
            writes++;
        }

        /// <summary>The data of one attribute, computed from the state; null for one it does not hold.</summary>
        private byte[] read(byte domain, byte attribute)
        {
            bool lhHeating = (mode == AprilAireThermostat.cModeHeat || mode == AprilAireThermostat.cModeAuto) && indoor < heat;
            bool lhCooling = (mode == AprilAireThermostat.cModeCool || mode == AprilAireThermostat.cModeAuto) && indoor > cool;
            switch (domain << 8 | attribute)
            {
                case 0x0802:
                    return mac;
                case 0x0805:
                    return new byte[8].Concat(Encoding.ASCII.GetBytes(name.Length > 15 ? name.Substring(0, 15) : name)).ToArray();
                case 0x0101:
                    byte[] lhSettings = new byte[27];
                    lhSettings[2] = (byte)(celsius ? 1 : 0);
                    lhSettings[26] = 1;
                    return lhSettings;
                case 0x0207:
                    return new byte[] { 5 };
                case 0x0201:
                    return new byte[] { (byte)mode, (byte)fan, AprilAireProtocol.encodeTemp(heat), AprilAireProtocol.encodeTemp(cool) };
                case 0x0304:
                    return new byte[] { (byte)hold, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
                case 0x0502:
                    return new byte[] { 0, AprilAireProtocol.encodeTemp(indoor), 0, AprilAireProtocol.encodeTemp(outdoor), 0, (byte)humidity };
                case 0x0706:
                    return new byte[] { (byte)(lhHeating ? 2 : 0), (byte)(lhCooling ? 2 : 0), 0, (byte)(lhHeating || lhCooling || fan == 1 ? 1 : 0) };
                case 0x0701:
                    return mSubscription;
                case 0x0702:
                    return new byte[] { (byte)(mNotified.Count > 0 ? 1 : 0) };
                case 0x0708:
                    return new byte[] { (byte)fault };
            }
            return null;
        }

        /// <summary>A change notification, with a sequence of 128 or above.</summary>
        private byte[] cos(byte domain, byte attribute)
        {
            mCosSequence = (byte)(mCosSequence == 255 ? 128 : mCosSequence + 1);
            return AprilAireProtocol.frame(mCosSequence, AprilAireProtocol.cCos, domain, attribute, read(domain, attribute));
        }

        /// <summary>Must run under mLock. Sends a change to every connection with notifications on.</summary>
        private void notify(byte domain, byte attribute)
        {
            foreach (TcpClient lhClient in mNotified)
                send(lhClient, cos(domain, attribute));
        }

        private static void send(TcpClient client, byte[] frame)
        {
            try
            {
                client.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                // The connection is gone; serve drops it.
            }
        }
    }
}
