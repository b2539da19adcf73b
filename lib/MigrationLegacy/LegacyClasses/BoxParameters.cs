namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// The device parameters the older software kept per box. A null value was never set there and
    /// is not imported.
    /// </summary>
    public class BoxParameters
    {
        /// <summary>Delay before the doors lock, in milliseconds.</summary>
        public int? LockDelayCount { get; set; }

        /// <summary>Delay before the doors unlock, in milliseconds.</summary>
        public int? UnlockDelayCount { get; set; }

        /// <summary>How long an RFID read runs, in milliseconds.</summary>
        public int? RfidReadTimeMilliSecs { get; set; }
    }
}
