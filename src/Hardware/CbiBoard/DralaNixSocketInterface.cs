/*
 * Wraps a hardware socket to the board on port 10001 and cuts its incoming byte stream into
 * messages, each ending at a carriage return. Each message is raised through MessageReceived,
 * tagged as a DralaNix command response. Bytes after the last carriage return are held in a
 * leftover buffer and put in front of the first message of the next chunk. Connection changes are
 * passed on with this object as the sender.
 */
using System;
using System.Threading.Tasks;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Communication.Sockets;

namespace ToolControlDevice.Hardware.CbiBoard
{
    public class DralaNixSocketInterface : IDisposable
    {
        public event Action<HardwareCommands, byte[]> MessageReceived;
        public event Action<object, bool> ConnectionChangedEvent;

        protected HardwareSocket mHardwareSocket;

        public bool Connected => mHardwareSocket?.Connected ?? false;

        public DralaNixSocketInterface(string ipAddress)
        {
            AtSocketCreated(new HardwareSocket("DralaNix FX", ipAddress, 10001, 4096, false));
        }

        /// <summary>
        /// Subscribes this object's two handlers to the socket; Dispose removes the same two before
        /// disposing the socket.
        /// </summary>
        protected void AtSocketCreated(HardwareSocket socket)
        {
            mHardwareSocket = socket;
            mHardwareSocket.ConnectionChangedEvent += OnHardwareSocketConnectionChanged;
            mHardwareSocket.DataReceived += OnSocketDataReceived;
        }

        /// <summary>
        /// Returns at once, because the connect runs on a pool thread after a 4-second sleep;
        /// nothing is started when the socket is already connected.
        /// </summary>
        public void StartConnecting()
        {
            if (!Connected)
            {
                Task.Run(() =>  { 
                    System.Threading.Thread.Sleep(4000);
                    Common.Log.Write("Connecting to cbi board");
                    mHardwareSocket.StartConnecting();
                });
            }
        }

        public void Dispose()
        {
            mHardwareSocket.ConnectionChangedEvent -= OnHardwareSocketConnectionChanged;
            mHardwareSocket.DataReceived -= OnSocketDataReceived;
            mHardwareSocket.Dispose();
            mHardwareSocket = null;
        }

        private void OnHardwareSocketConnectionChanged(bool connected)
        {
            ConnectionChangedEvent?.Invoke(this, connected);
        }

        public void CommandSend(HardwareCommands command, byte[] data)
        {
            mHardwareSocket.Send(data);
        }

        private byte[] mLeftOverBuffer = null;
        private void OnSocketDataReceived(byte[] data)
        {
            try
            {
                var startIndex = 0;
                for (int i = 0; i < data.Length;++i)
                {
                    if (data[i] == 13) //  \r
                    {
                        // The length runs from startIndex through this carriage return, so each
                        // message keeps its terminator.
                        var messageLength = i - startIndex + 1;
                        byte[] bytes;
                        // Bytes held back from earlier chunks are joined only to the first message
                        // found in this chunk.
                        if (startIndex == 0 && mLeftOverBuffer?.Length > 0)
                        {
                            bytes = new byte[messageLength + mLeftOverBuffer.Length];
                            Array.Copy(mLeftOverBuffer, 0, bytes, 0, mLeftOverBuffer.Length);
                            Array.Copy(data, startIndex, bytes, mLeftOverBuffer.Length, messageLength);
                            mLeftOverBuffer = null;
                        }
                        else
                        {
                            bytes = new byte[messageLength];
                            Array.Copy(data, startIndex, bytes, 0, messageLength);
                        }
                        MessageReceived?.Invoke(HardwareCommands.DralaNix_Command_Response, bytes);
                        // The next message starts at this carriage return, not after it; for
                        // example, the chunk "A\rB\r" yields "A\r" and then "\rB\r".
                        startIndex = i;
                    }
                }

                // No tail is kept when the chunk ends exactly at that carriage return. In "A\r",
                // startIndex is 1, which equals Length - 1. In "A\rB", the bytes "\rB" are held
                // instead.
                if (startIndex != data.Length - 1 || data[startIndex] != 13)
                {
                    var length = data.Length - startIndex;
                    // Length 1 ending in a line feed happens only for a chunk holding just "\n"
                    // with no carriage return, and that chunk is dropped.
                    if (length != 1 || data[data.Length - 1] != 10) //  \n
                    {
                        if (mLeftOverBuffer != null)
                        {
                            var temp = new byte[mLeftOverBuffer.Length + length];
                            Array.Copy(mLeftOverBuffer, 0, temp, 0, mLeftOverBuffer.Length);
                            Array.Copy(data, startIndex, temp, mLeftOverBuffer.Length, length);
                            mLeftOverBuffer = temp;
                        }
                        else
                        {
                            mLeftOverBuffer = new byte[length];
                            Array.Copy(data, startIndex, mLeftOverBuffer, 0, length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, and the leftover buffer keeps whatever
                // it held at that point.
                Common.Log.Write(ex);
            }
        }
    }
}
