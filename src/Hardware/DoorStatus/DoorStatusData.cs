/*
 * Door lock and close state, decoded from a two-byte device payload or given directly.
 */
using Common;

namespace ToolControlDevice.Hardware.DoorStatus
{
    public class DoorStatusData
    {
        public bool UnlockingInProcess { get; }
        public bool IsLocked { get; }
        public bool IsClosed { get; }

        public DoorStatusData(byte[] payload)
        {
            // Bit 7 of byte 0 set means unlocking; a clear bit 0 of byte 0 means locked, and a
            // clear bit 0 of byte 1 means closed. Example: 0x80, 0x01 gives unlocking, locked, not
            // closed.
            UnlockingInProcess =(payload[0] & 0x80) > 0;
            IsLocked = (payload[0] & 0x01) == 0;
            IsClosed = (payload[1] & 0x01) == 0;
        }

        public DoorStatusData(bool unlockingInProcess, bool isLocked, bool isClosed)
        {
            UnlockingInProcess = unlockingInProcess;
            IsLocked = isLocked;
            IsClosed = isClosed;
        }

        public string LogInfo()
        {
            return $"{nameof(DoorStatusData)}: {nameof(IsLocked)}: {IsLocked} {nameof(IsClosed)}: {IsClosed} {nameof(UnlockingInProcess)}: {UnlockingInProcess}";
        }
    }
}
