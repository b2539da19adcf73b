using System;
using System.Net.Sockets;
using System.Threading;
using Common;

namespace ToolControlHardware.Communication.Sockets
{
    /// <summary>
    /// TCP client link to one board. <see cref="StartConnecting"/> starts one background thread
    /// that connects, reads until the link drops, and connects again every few seconds, until
    /// <see cref="Dispose"/>. Bytes are passed on as they arrive, without framing. Events are
    /// raised on that thread; exceptions thrown by handlers are logged.
    /// </summary>
    public class HardwareSocket : IDisposable
    {
        private const int CONNECT_TIMEOUT_MILLISECS = 5000;
        private const int RETRY_DELAY_MILLISECS = 3000;

        private readonly string mName;
        private readonly string mIpAddress;
        private readonly int mPort;
        private readonly int mReceiveBufferSize;
        private readonly bool mLogTraffic;
        private readonly object mLock = new object();
        private readonly object mSendLock = new object();
        private readonly ManualResetEvent mStopEvent = new ManualResetEvent(false);
        private readonly AutoResetEvent mRetryNowEvent = new AutoResetEvent(false);
        private Thread mThread;
        private Socket mSocket;             // socket of the current attempt or connection
        private volatile bool mConnected;
        private volatile bool mDisposed;

        /// <summary>True when connected, false when the link is lost.</summary>
        public event Action<bool> ConnectionChangedEvent;

        /// <summary>Each chunk of bytes as received.</summary>
        public event Action<byte[]> DataReceived;

        /// <param name="name">Label for log lines.</param>
        /// <param name="ipAddress">Board address.</param>
        /// <param name="port">Board TCP port.</param>
        /// <param name="receiveBufferSize">Size of the read buffer, so the largest chunk one read returns.</param>
        /// <param name="logTraffic">Log every chunk sent and received, in hex.</param>
        public HardwareSocket(string name, string ipAddress, int port, int receiveBufferSize, bool logTraffic)
        {
            mName = name;
            mIpAddress = AddressOverride ?? ipAddress;
            mPort = port + PortOffset;
            mReceiveBufferSize = receiveBufferSize > 0 ? receiveBufferSize : 4096;
            mLogTraffic = logTraffic;
        }

        public bool Connected => mConnected;

        /// <summary>Address every board is reached at in place of its own (a stand-in on this machine); null on the device.</summary>
        public static string AddressOverride { get; set; }

        /// <summary>Added to every board's port, so stand-ins on this machine can listen on free ports; 0 on the device.</summary>
        public static int PortOffset { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Starts connecting in the background; the link is then kept up until Dispose. Calling it
        /// again while not connected cuts the wait before the next attempt short.
        /// </summary>
        public void StartConnecting()
        {
            lock (mLock)
            {
                if (mDisposed)
                {
                    Log.Write(Log.Type.Warning, $"{mName}: StartConnecting after Dispose ignored");
                    return;
                }
                if (mThread == null)
                {
                    mThread = new Thread(ConnectionLoop) { IsBackground = true, Name = "HardwareSocket " + mName };
                    mThread.Start();
                }
                else
                {
                    mRetryNowEvent.Set();
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Drops the current connection (or attempt); the background thread connects again.</summary>
        public void ResetConnection()
        {
            Log.Write($"{mName}: resetting connection to {mIpAddress}:{mPort}");
            CloseSocket();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Sends the bytes whole; when not connected they are dropped and logged.</summary>
        public void Send(byte[] data)
        {
            Socket socket = mSocket;
            if (!mConnected || socket == null)
            {
                Log.Write(Log.Type.Warning, $"{mName}: not connected, {data?.Length ?? 0} bytes not sent");
                return;
            }
            try
            {
                lock (mSendLock)
                {
                    socket.Send(data);
                }
                if (mLogTraffic)
                {
                    Log.Write($"{mName} TX {data.ToHexString()}");
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The receive loop sees the closed socket and reconnects.
                Log.Write(Log.Type.Error, $"{mName}: send failed, dropping connection: {e.Message}");
                CloseSocket();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Closes the link and stops the background thread; no events are raised afterwards.</summary>
        public void Dispose()
        {
            Thread thread;
            lock (mLock)
            {
                if (mDisposed)
                    return;
                mDisposed = true;
                thread = mThread;
            }
            mStopEvent.Set();
            CloseSocket();
            mConnected = false;

            // The handles are only released once the thread is known to be done with them.
            if (thread == null || (thread != Thread.CurrentThread && thread.Join(CONNECT_TIMEOUT_MILLISECS)))
            {
                mStopEvent.Dispose();
                mRetryNowEvent.Dispose();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void ConnectionLoop()
        {
            var buffer = new byte[mReceiveBufferSize];
            bool failureLogged = false;
            while (!mDisposed)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                lock (mLock)
                {
                    if (mDisposed)
                    {
                        socket.Close();
                        break;
                    }
                    mSocket = socket;
                }
                try
                {
                    Connect(socket);
                    failureLogged = false;
                    SetConnected(true);
                    ReceiveUntilClosed(socket, buffer);
                }
                catch (Exception e)
                {
                    // Only the first failure of an outage is logged, not every retry.
                    if (!mDisposed && (mConnected || !failureLogged))
                    {
                        Log.Write(Log.Type.Warning, $"{mName}: {(mConnected ? "connection lost" : "cannot connect")} to {mIpAddress}:{mPort}: {e.Message}");
                        failureLogged = !mConnected;
                    }
                }
                finally
                {
                    lock (mLock)
                    {
                        mSocket = null;
                    }
                    socket.Close();
                    if (mConnected)
                    {
                        SetConnected(false);
                    }
                }

                if (!mDisposed)
                {
                    WaitHandle.WaitAny(new WaitHandle[] { mStopEvent, mRetryNowEvent }, RETRY_DELAY_MILLISECS);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Connects or throws; gives up after the timeout or on Dispose.</summary>
        private void Connect(Socket socket)
        {
            IAsyncResult attempt = socket.BeginConnect(mIpAddress, mPort, null, null);
            if (WaitHandle.WaitAny(new[] { attempt.AsyncWaitHandle, mStopEvent }, CONNECT_TIMEOUT_MILLISECS) != 0)
            {
                socket.Close();
                throw new TimeoutException($"no answer within {CONNECT_TIMEOUT_MILLISECS} ms");
            }
            socket.EndConnect(attempt);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            Log.Write($"{mName}: connected to {mIpAddress}:{mPort}");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads until the board closes the link or the socket is closed here.</summary>
        private void ReceiveUntilClosed(Socket socket, byte[] buffer)
        {
            int count;
            while ((count = socket.Receive(buffer)) > 0)
            {
                var data = new byte[count];
                Buffer.BlockCopy(buffer, 0, data, 0, count);
                if (mLogTraffic)
                {
                    Log.Write($"{mName} RX {data.ToHexString()}");
                }
                try
                {
                    DataReceived?.Invoke(data);
                }
                catch (Exception e)
                {
                    Log.Write(Log.Type.Error, e);
                }
            }
            if (!mDisposed)
            {
                Log.Write(Log.Type.Warning, $"{mName}: connection to {mIpAddress}:{mPort} closed");
            }
        }

        //---------------------------------------------------------------------------------------------
        private void SetConnected(bool connected)
        {
            mConnected = connected;
            if (mDisposed)
                return;
            try
            {
                ConnectionChangedEvent?.Invoke(connected);
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Error, e);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Closing ends a blocked Connect or Receive on the background thread.</summary>
        private void CloseSocket()
        {
            Socket socket;
            lock (mLock)
            {
                socket = mSocket;
            }
            if (socket == null)
                return;
            try
            {
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            socket.Close();
        }
    }
}
