/*
 * Sends commands to the lock board and owns three message handlers built in its constructor, for
 * drawer state changes, lock status and battery status. It exposes these handlers so the
 * initializer can place them in the HAL.
 */
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.LockStatus;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.LockBoard_PI
{
    public class LockBoardPiHW : AbstractHardwareCommandExecutor
    {
        /// <summary>
        /// Passed to the base class as the retry count for each command.
        /// </summary>
        private const int COMMAND_RETRY_ATTEMPTS = 1;

        public DrawerStateChangeEventProvider DrawerStateChangeEventProvider { get; }

        public LockStatusProvider LockStatusProvider { get; }

        public BatteryStatusProvider BatteryStatusProvider { get; }

        public LockBoardPiHW(HardwareInterface hwInterface, BatteryControlConfig batteryConfig)
        : base(hwInterface, "Lock board PI", COMMAND_RETRY_ATTEMPTS, 0, false)
        {
            DrawerStateChangeEventProvider = CreateMessageHandler(() => new DrawerStateChangeEventProvider());
            LockStatusProvider = CreateMessageHandler(() => new LockStatusProvider());
            // The battery provider receives this executor and the battery configuration.
            BatteryStatusProvider = CreateMessageHandler(() => new BatteryStatusProvider(this, batteryConfig, false));
        }
    }
}
