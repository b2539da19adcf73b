/*
 * Sends commands to the lock board over its HardwareInterface connection, with one retry attempt.
 * The constructor registers three message handlers. The drawer-state and lock-status handlers are
 * kept as properties so they can be handed to the HAL. The health handler is registered but its
 * reference is not stored.
 */
namespace ToolControlDevice.Hardware.LockBoard
{
    using ToolControlDevice.Hardware.Commands;
    using ToolControlDevice.Hardware.DrawerState;
    using ToolControlDevice.Hardware.LockStatus;

    public class LockBoardHW : AbstractHardwareCommandExecutor
    {
        public DrawerStateChangeEventProvider DrawerStateChangeEventProvider { get; }
        public LockStatusProvider LockStatusProvider { get; }

        private const int COMMAND_RETRY_ATTEMPTS = 1;

        public LockBoardHW(HardwareInterface hwInterface) : base(hwInterface, "Lock board", COMMAND_RETRY_ATTEMPTS, 0, false)
        {
            this.CreateMessageHandler<LockBoardHealthInfo>(() => { return new LockBoardHealthInfo(); });
            this.DrawerStateChangeEventProvider = this.CreateMessageHandler<DrawerStateChangeEventProvider>(() => { return new DrawerStateChangeEventProvider(); });
            this.LockStatusProvider = this.CreateMessageHandler<LockStatusProvider>(() => { return new LockStatusProvider(); });
        }
    }
}
