using System;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Communication.Sockets;

namespace ToolControlDevice.Hardware.CameraBoard
{
    /// <summary>
    /// TCP link to the camera board in one camera slot. All cameras answer on the camera address
    /// (<see cref="Constants.CAMERA_IP_ADDRESS"/>); each slot has its own port,
    /// <see cref="CAMERA_BASE_PORT"/> plus the slot number, so a camera that has not been given an
    /// id yet (<see cref="CameraHardwareSlots.Unconfigured"/>) is reached on the base port.
    /// </summary>
    public class HardwareInterface : HardwareSocketInterface, IHardwareInterface
    {
        public const int CAMERA_BASE_PORT = 50000;

        /// <summary>Images arrive in large packets, so reads take up to this many bytes at a time.</summary>
        private const int RECEIVE_BUFFER_SIZE = 0x40000;

        public CameraHardwareSlots CameraSlot { get; }

        public HardwareInterface(CameraHardwareSlots cameraSlot)
        {
            CameraSlot = cameraSlot;
            AtSocketCreated(new HardwareSocket($"Camera {cameraSlot}", Constants.CAMERA_IP_ADDRESS,
                CAMERA_BASE_PORT + (int)cameraSlot, RECEIVE_BUFFER_SIZE, false));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Starts connecting unless already connected; the socket keeps reconnecting by itself after
        /// a drop until the interface is disposed.
        /// </summary>
        public override void StartConnecting()
        {
            if (!Connected)
            {
                base.StartConnecting();
            }
        }

        //---------------------------------------------------------------------------------------------
        // The explicit members forward to the socket interface, so both views share one set of
        // subscribers.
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

        void IHardwareInterface.CommandSend(HardwareCommands command, byte[] data)
        {
            CommandSend(command, data);
        }
    }
}
