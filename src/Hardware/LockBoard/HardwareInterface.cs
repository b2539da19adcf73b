/*
 * Wraps one socket connection to the lock board in the shared socket base class and exposes it
 * through IHardwareInterface. The constructor registers the socket with the base class.
 * StartConnecting returns at once and connects from a background task after a four-second wait.
 * The explicit interface members pass event subscriptions and command sends on to the class's own
 * event and method.
 */
namespace ToolControlDevice.Hardware.LockBoard
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Common;
    using ToolControlDevice.Hardware.Interfaces;
    using ToolControlHardware.Communication.Commands;
    using ToolControlHardware.Communication.Sockets;

    /// <summary>
    /// Hardware interface for lock board
    /// </summary>
    public class HardwareInterface : HardwareSocketInterface, IHardwareInterface
    {
        private static readonly string LOCK_BOARD_IP = "172.17.2.1";
        private static readonly int LOCK_BOARD_PORT = 50000;

        public HardwareInterface() : base()
        {
            this.AtSocketCreated(new HardwareSocket("Lock board", LOCK_BOARD_IP, LOCK_BOARD_PORT, 0x10000, false));
        }

        public override void StartConnecting()
        {
            if (this.Connected == false)
            {
                // The wait runs on a thread-pool task, so the caller is never blocked. Every call
                // made while disconnected queues its own delayed connect attempt.
                Task.Run(() =>
                {
                    Thread.Sleep(4000);
                    Log.Write("Connecting to lock board");
                    this.mHardwareSocket.StartConnecting();
                });
            }
        }

        /// <summary>
        /// Handlers attached through the interface go onto the class's own MessageReceived event,
        /// so they are raised wherever that event is raised.
        /// </summary>
        event Action<HardwareCommands, byte[]> IHardwareInterface.MessageReceived
        {
            add
            {
                this.MessageReceived += value;
            }
            remove
            {
                this.MessageReceived -= value;
            }
        }

        event Action<object, bool> IHardwareInterface.ConnectionChangedEvent
        {
            add
            {
                this.ConnectionChangedEvent += value;
            }
            remove
            {
                this.ConnectionChangedEvent -= value;
            }
        }

        void IHardwareInterface.CommandSend(HardwareCommands command, byte[] data)
        {
            this.CommandSend(command, data);
        }
    }
}
