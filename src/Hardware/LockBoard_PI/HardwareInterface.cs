/*
 * Keeps a socket connection to the lock board and exposes it through IHardwareInterface. The
 * constructor creates the socket and hands it to the base class. StartConnecting starts connecting
 * in the background, after a delay, and only if the board is not already connected. The explicit
 * interface members forward events and command sending to the same-named members of the base
 * class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Communication.Sockets;

#pragma warning disable 1591

namespace ToolControlDevice.Hardware.LockBoard_PI
{
    public class HardwareInterface : HardwareSocketInterface, IHardwareInterface
    {
        public const string IP_ADDRESS = "172.17.2.1";

        public HardwareInterface()
        {
            AtSocketCreated(new HardwareSocket("Lock board PI", IP_ADDRESS, 50000, 65536, false));
        }

        public override void StartConnecting()
        {
            if (!Connected)
            {
                // The delay runs on a thread-pool task, so the caller returns at once and the
                // first connection attempt begins about 4000 ms later.
                Task.Run(() =>
                {
                    Thread.Sleep(4000);
                    Common.Log.Write("Connecting to lock board PI");
                    mHardwareSocket.StartConnecting();
                });
            }
        }

        public void ResetConnection()
        {
            mHardwareSocket.ResetConnection();
        }

        /// <summary>
        /// Handlers added through the interface are attached to the base class event, so they
        /// receive the messages that the base class raises.
        /// </summary>
        event Action<HardwareCommands, byte[]> IHardwareInterface.MessageReceived
        {
            add => MessageReceived += value;
            remove => MessageReceived -= value;
        }

        event Action<object, bool> IHardwareInterface.ConnectionChangedEvent
        {
            add => ConnectionChangedEvent += value;
            remove => ConnectionChangedEvent -= value;
        }

        /// <summary>
        /// Commands sent through the interface go to the base class CommandSend unchanged.
        /// </summary>
        void IHardwareInterface.CommandSend(HardwareCommands command, byte[] data)
        {
            CommandSend(command, data);
        }
    }
}
