using System;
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
        private volatile Socket mClient;
        private volatile bool mStopped;

        public int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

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

        /// <summary>Closes the current connection, as a board does when it restarts.</summary>
        public void Drop()
        {
            Socket client = mClient;
            mClient = null;
            client?.Close();
        }

        private void Serve()
        {
            while (!mStopped)
            {
                try
                {
                    Socket client = mListener.AcceptSocket();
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
