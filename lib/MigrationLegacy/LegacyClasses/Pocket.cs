namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// A pocket of the older software. PocketID puts the drawer before the pocket's S number
    /// (drawer 3, S number 5 is 35; drawer 0 uses 1XX; drawers above 10 use (drawer - 9) * 10,
    /// so drawer 12, S number 5 is 305). Drawer is 1-based. Tolerance runs from 5 to 50; null or
    /// 255 means none.
    /// </summary>
    public class Pocket
    {
        public int PocketID { get; set; }
        public int Drawer { get; set; }
        public int? Tolerance { get; set; }
    }
}
