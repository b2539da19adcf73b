namespace ToolControlDevice.Hardware
{
    /// <summary>
    /// The firmware versions and checksums this program release expects on its boards, used when no
    /// firmware versions file overrides them (see FirmwareVersions). Versions 0x0200 and up belong
    /// to the PI lock board; the legacy lock board's versions are below that.
    /// </summary>
    public static class FirmwareConsts
    {
        public const ushort CameraVersion = 0x0134;
        public const ushort CameraChecksum = 0x8E21;
        public const ushort LockBoardVersion = 0x0112;
        public const ushort LockBoardChecksum = 0x3C5A;
        public const ushort BatteryControlVersion = 0x0105;
        public const ushort BatteryControlChecksum = 0x71D4;
        public const ushort LockBoardPiVersion = 0x0214;
        public const ushort LockBoardPiCheckSum = 0x0214;
        /// <summary>The first PI lock board version that installs a certificate bundle by itself.</summary>
        public const ushort LockBoardPiNewCertVersion = 0x0210;

        private const ushort LOCK_BOARD_PI_FIRST_VERSION = 0x0200;

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether a board reporting this version is a PI lock board rather than the legacy one.</summary>
        public static bool IsLockBoardPi(ushort version, ushort checksum)
        {
            return version >= LOCK_BOARD_PI_FIRST_VERSION;
        }
    }
}
