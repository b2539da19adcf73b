namespace ToolControlHardware.Communication.Commands
{
    /// <summary>Helpers for <see cref="SystemModes"/>.</summary>
    public static class SystemModesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True for the modes that leave the drawers locked: idle and normal operation, lock and
        /// secure, the logout lockers, maintenance locked, drawer-state training (the box is
        /// locked while the training image is taken), the lock test's close mode and power down.
        /// The unlock, open, in-service, maintenance-unlocked, production, camera wake-up and
        /// calibration modes are not locked.
        /// </summary>
        public static bool IsLockedMode(this SystemModes mode)
        {
            switch (mode)
            {
                case SystemModes.Idle:
                case SystemModes.Operations:
                case SystemModes.Lock:
                case SystemModes.Secure:
                case SystemModes.AbpBoxLocker:
                case SystemModes.ABPBoxLockerLowPower:
                case SystemModes.MaintenanceLocked:
                case SystemModes.DrawerStateTraining:
                case SystemModes.CloseMode:
                case SystemModes.PowerDown:
                    return true;
                default:
                    return false;
            }
        }
    }
}
