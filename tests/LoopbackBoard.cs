using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ToolControlDevice.Tests
{
    /// <summary>
    /// A board on 127.0.0.1 for the tests: accepts connections, hands each chunk it
    /// receives to the test's handler, and sends what the handler answers to the latest connection.
    /// </summary>
    public sealed class LoopbackBoard : IDisposable
    {
        private readonly TcpListener mListener;
        private readonly Thread mThread;
        private readonly Action<LoopbackBoard, byte[]> mOnReceived;
        private readonly List<Socket> mClients = new List<Socket>();
        private volatile Socket mClient;
        private volatile bool mStopped;

        public int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

        /// <summary>Connections accepted so far.</summary>
        public int Connections { get; private set; }

        public LoopbackBoard(int port, Action<LoopbackBoard, byte[]> onReceived)
        {
            mOnReceived = onReceived;
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mListener.Start();
            mThread = new Thread(Serve) { IsBackground = true };
            mThread.Start();
        }

        public void Send(byte[] data) => mClient?.Send(data);

        /// <summary>Closes every connection, as a board does when it restarts.</summary>
        public void Drop()
        {
            mClient = null;
            lock (mClients)
            {
                mClients.ForEach(c => c.Close());
                mClients.Clear();
            }
        }

        private void Serve()
        {
            while (!mStopped)
            {
                try
                {
                    Socket client = mListener.AcceptSocket();
                    lock (mClients)
                    {
                        mClients.Add(client);
                        Connections++;
                    }
                    mClient = client;
                    new Thread(() => Receive(client)) { IsBackground = true }.Start();
                }
                catch (Exception) when (mStopped)
                {
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>Each connection is read on its own thread, so a link left open does not hold up the next.</summary>
        private void Receive(Socket client)
        {
            var buffer = new byte[65536];
            try
            {
                int read;
                while ((read = client.Receive(buffer)) > 0)
                {
                    var chunk = new byte[read];
                    Array.Copy(buffer, chunk, read);
                    mOnReceived(this, chunk);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            mStopped = true;
            mListener.Stop();
            Drop();
        }
    }
}
