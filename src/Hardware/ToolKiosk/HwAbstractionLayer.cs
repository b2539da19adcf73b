/*
 * Holds the tool return's hardware interfaces and shuts them down. GetInitializer hands this layer
 * to a new Initializer. Shutdown disposes and clears the door control, drop chute door and drop
 * chute scanner interfaces when they are set. It then reports Success synchronously through the
 * callback. The door state change provider is left untouched.
 */
namespace ToolControlDevice.Hardware.ToolKiosk
{
    using System;

    using ToolControlDevice.Hardware.Commands;
    using ToolControlDevice.Hardware.Interfaces;
    using ToolControlDevice.Hardware.ToolKiosk.DropChute;

    using ToolControlSystem.Wcf;

    /// <summary>
    /// This is the container that stores the 4 interfaces available on the tool return.
    /// 
    /// 2023 update - we have let go of the legacy esm interface so only 4 interfaces are available
    /// </summary>
    public class HwAbstractionLayer : IToolReturnHAL
    {
        private Action<CommandResults> mDisposeCallback;

        public IHardwareCommandExecuter DoorControlInterface { get; set; }
        public IDropChuteDoors DropChuteDoorInterface { get; set; }
        public IDropChuteScanner DropChuteScannerInterface { get; set; }
        public IFxDoorStateChangeProvider DoorStateChangeInterface { get; set; }

        public event Action<int, bool> DoorStateChangedEvent;

        /// <summary>
        /// Each call creates a new Initializer bound to this same layer.
        /// </summary>
        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParams)
        {
            return new Initializer(this, deviceParams);
        }

        public void Shutdown(Action<CommandResults> callback)
        {
            this.mDisposeCallback = callback;

            if (this.DoorControlInterface != null)
            {
                this.DoorControlInterface.Dispose();
                this.DoorControlInterface = null;
            }

            if (this.DropChuteDoorInterface != null)
            {
                this.DropChuteDoorInterface.Dispose();
                this.DropChuteDoorInterface = null;
            }

            if (this.DropChuteScannerInterface != null)
            {
                this.DropChuteScannerInterface.Dispose();
                this.DropChuteScannerInterface = null;
            }

            // Success is reported whichever interfaces were present, including when none were.
            this.mDisposeCallback?.Invoke(CommandResults.Success);
        }
    }
}
