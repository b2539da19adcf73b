using System;
using System.Collections.Generic;
using Common;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.Communication.Sockets
{
    /// <summary>
    /// Base of a board interface over a <see cref="HardwareSocket"/>: commands go out as
    /// <see cref="EE_CommandWrapper"/> packets, and the received stream is cut back into packets —
    /// joined when split across reads, split when several arrive in one read, with bytes before a
    /// start byte dropped. The derived class creates the socket and hands it to
    /// <see cref="AtSocketCreated"/>.
    /// </summary>
    public abstract class HardwareSocketInterface : IDisposable
    {
        private const int INITIAL_RECEIVE_BUFFER_SIZE = 4096;

        protected HardwareSocket mHardwareSocket;
        private readonly object mReceiveLock = new object();
        private byte[] mReceiveBuffer = new byte[INITIAL_RECEIVE_BUFFER_SIZE];
        private int mReceivedCount;

        /// <summary>Each packet received: its command and data.</summary>
        public event Action<HardwareCommands, byte[]> MessageReceived;

        /// <summary>Sender is this interface; true when connected.</summary>
        public event Action<object, bool> ConnectionChangedEvent;

        public bool Connected => mHardwareSocket?.Connected ?? false;

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes the socket to use; a socket set before is unhooked and disposed.</summary>
        protected void AtSocketCreated(HardwareSocket socket)
        {
            ReleaseSocket();
            mHardwareSocket = socket;
            if (socket == null)
                return;
            mHardwareSocket.ConnectionChangedEvent += OnSocketConnectionChanged;
            mHardwareSocket.DataReceived += OnSocketDataReceived;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts connecting in the background; the socket reconnects by itself after a drop.</summary>
        public virtual void StartConnecting()
        {
            mHardwareSocket?.StartConnecting();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Sends one packet; dropped (and logged) when not connected.</summary>
        public void CommandSend(HardwareCommands command, byte[] data)
        {
            if (mHardwareSocket == null)
            {
                Log.Write(Log.Type.Warning, $"{GetType().FullName}: no socket, {command} not sent");
                return;
            }
            mHardwareSocket.Send(EE_CommandWrapper.CreatePacket(command, data));
        }

        //---------------------------------------------------------------------------------------------
        public virtual void Dispose()
        {
            ReleaseSocket();
        }

        //---------------------------------------------------------------------------------------------
        private void ReleaseSocket()
        {
            HardwareSocket socket = mHardwareSocket;
            mHardwareSocket = null;
            if (socket != null)
            {
                socket.ConnectionChangedEvent -= OnSocketConnectionChanged;
                socket.DataReceived -= OnSocketDataReceived;
                socket.Dispose();
            }
            ClearReceiveBuffer();
        }

        //---------------------------------------------------------------------------------------------
        private void OnSocketConnectionChanged(bool connected)
        {
            // A packet cut off by the drop never completes.
            ClearReceiveBuffer();
            ConnectionChangedEvent?.Invoke(this, connected);
        }

        //---------------------------------------------------------------------------------------------
        private void OnSocketDataReceived(byte[] data)
        {
            var messages = new List<KeyValuePair<HardwareCommands, byte[]>>();
            lock (mReceiveLock)
            {
                if (mReceivedCount + data.Length > mReceiveBuffer.Length)
                {
                    Array.Resize(ref mReceiveBuffer, Math.Max(mReceiveBuffer.Length * 2, mReceivedCount + data.Length));
                }
                Buffer.BlockCopy(data, 0, mReceiveBuffer, mReceivedCount, data.Length);
                mReceivedCount += data.Length;

                int position = 0;
                int used;
                while ((used = EE_CommandWrapper.ParsePacket(mReceiveBuffer, position, mReceivedCount - position,
                           out int skipped, out HardwareCommands command, out byte[] payload)) > 0)
                {
                    if (skipped > 0)
                    {
                        Log.Write(Log.Type.Warning, $"{GetType().FullName}: dropped {skipped} bytes outside a packet: " +
                                                    BitConverter.ToString(mReceiveBuffer, position, Math.Min(skipped, 32)));
                    }
                    if (payload != null)
                    {
                        messages.Add(new KeyValuePair<HardwareCommands, byte[]>(command, payload));
                    }
                    position += used;
                }

                // Keep the start of a packet still arriving.
                mReceivedCount -= position;
                Buffer.BlockCopy(mReceiveBuffer, position, mReceiveBuffer, 0, mReceivedCount);
            }

            foreach (var message in messages)
            {
                try
                {
                    MessageReceived?.Invoke(message.Key, message.Value);
                }
                catch (Exception e)
                {
                    Log.Write(Log.Type.Error, e);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private void ClearReceiveBuffer()
        {
            lock (mReceiveLock)
            {
                mReceivedCount = 0;
            }
        }
    }
}
