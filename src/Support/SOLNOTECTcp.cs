using System;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// TCP client link. Link connects on a thread of its own and hands the bytes to onRx as they
    /// arrive; with autoReconnect a failed or lost connection is tried again every reconnectDelay
    /// seconds until UnLink or Dispose. UnLink and Dispose never wait for that thread, so onRx may
    /// call them.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        public const int cConnectSeconds = 5;

        public bool autoReconnect { get; set; }
        public int reconnectDelay { get; set; } = 10;
        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }
        public Action<byte[]> onRx { get; set; }
        public Action onConnected { get; set; }
        public Action onDisconnected { get; set; }

        private readonly object mLock = new object();
        private volatile TcpClient mClient;
        /// <summary>Each Link, UnLink and Dispose starts a new generation; older threads stop.</summary>
        private int mGeneration;
        private bool mDisposed;

        /// <summary>The third flag is false in every caller and changes nothing.</summary>
        public void Link(string host, int port, bool reserved)
        {
            onConsole?.Invoke(string.Format("SOLNOTECTcp.Link: {0}:{1}", host, port));
            int lhGeneration;
            lock (mLock)
            {
                if (mDisposed)
                    return;
                lhGeneration = drop();
            }
            new Thread(() => run(host, port, lhGeneration)) { Name = "SOLNOTECTcp " + host, IsBackground = true }.Start();
        }
        public void UnLink()
        {
            onConsole?.Invoke("SOLNOTECTcp.UnLink");
            lock (mLock)
                drop();
        }
        public void Dispose()
        {
            lock (mLock)
            {
                mDisposed = true;
                drop();
            }
        }
        /// <summary>False when not connected or when the send fails.</summary>
        public bool TxSend(byte[] data)
        {
            TcpClient lhClient = mClient;
            if (lhClient == null)
                return false;
            try
            {
                lhClient.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception exception)
            {
                onConsole?.Invoke("SOLNOTECTcp.TxSend: " + exception.Message);
                return false;
            }
        }
        /// <summary>Must run under mLock. Closes the connection and wakes a waiting retry.</summary>
        private int drop()
        {
            mClient?.Close();
            mClient = null;
            Monitor.PulseAll(mLock);
            return ++mGeneration;
        }
        private void run(string host, int port, int generation)
        {
            while (true)
            {
                TcpClient lhClient = new TcpClient();
                try
                {
                    if (!lhClient.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(cConnectSeconds)))
                        throw new TimeoutException("no answer from " + host + ":" + port);
                    lock (mLock)
                    {
                        if (generation != mGeneration)
                        {
                            lhClient.Close();
                            return;
                        }
                        mClient = lhClient;
                    }
                    onConnected?.Invoke();
                    NetworkStream lhStream = lhClient.GetStream();
                    byte[] lhBuffer = new byte[1024];
                    int lhCount;
                    while ((lhCount = lhStream.Read(lhBuffer, 0, lhBuffer.Length)) > 0)
                    {
                        byte[] lhData = new byte[lhCount];
                        Array.Copy(lhBuffer, lhData, lhCount);
                        onRx?.Invoke(lhData);
                    }
                }
                catch (Exception exception)
                {
                    onConsole?.Invoke(string.Format("SOLNOTECTcp.run: {0}:{1} {2}", host, port, exception.GetBaseException().Message));
                }
                bool lhWasConnected;
                lock (mLock)
                {
                    lhClient.Close();
                    if (generation != mGeneration)
                        return;
                    lhWasConnected = mClient == lhClient;
                    mClient = null;
                }
                if (lhWasConnected)
                    onDisconnected?.Invoke();
                lock (mLock)
                {
                    if (!autoReconnect || generation != mGeneration)
                        return;
                    Monitor.Wait(mLock, TimeSpan.FromSeconds(reconnectDelay));
                    if (generation != mGeneration)
                        return;
                }
            }
        }
    }
}
