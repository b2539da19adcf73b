/*
 * Turns error reports from the lock board into lock state events and does not handle ordinary
 * hardware messages. An unlocked state at startup sets a sticky flag and raises false, and an
 * unexpected lock raises true.
 */
using System;
using ToolControlDevice.Hardware.Commands;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.LockStatus
{
    public class LockStatusProvider : ILockStatusProvider, IHardwareMessageHandler
    {
        public event Action<bool> UnexpectedIsLockedStatusChange;

        /// <summary>
        /// Set to true when an unlock is seen at startup and never cleared in this class.
        /// </summary>
        public bool WasUnlockedAtStartupSticky { get; set; }

        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            // Returns false for every command.
            return false;
        }

        public bool ReportErrorStateHandler(ReportErrorStateErrors error)
        {
            switch (error)
            {
                case ReportErrorStateErrors.StartupLockStateIsUnlocked:
                    ProcessSpontaneousUnlock();
                    break;
                case ReportErrorStateErrors.LockCycleDetectedUnexpectedLock:
                    ProcessSpontaneousLock();
                    break;
                default:
                    // Returns false for any other error, so the caller can see it was not handled
                    // here.
                    return false;
            }

            return true;
        }

        public void ProcessSpontaneousLock()
        {
            UnexpectedIsLockedStatusChange?.Invoke(true);
        }

        public void ProcessSpontaneousUnlock()
        {
            // The flag is set before the event, so handlers already see it as true.
            WasUnlockedAtStartupSticky = true;
            UnexpectedIsLockedStatusChange?.Invoke(false);
        }
    }
}
