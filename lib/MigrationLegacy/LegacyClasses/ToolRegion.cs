namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// A camera region trained for a pocket. CameraID identifies the region (the colours refer to
    /// it as their ToolRegionId); Camera is the 0-based camera that sees it; PixelCount its size.
    /// </summary>
    public class ToolRegion
    {
        public int CameraID { get; set; }
        public int? Camera { get; set; }
        public int? PixelCount { get; set; }
        public int? PocketID { get; set; }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"ToolRegion {CameraID}: camera {Show(Camera)}, pixels {Show(PixelCount)}, pocket {Show(PocketID)}";
        }

        //---------------------------------------------------------------------------------------------
        private static string Show(int? value)
        {
            return value.HasValue ? value.Value.ToString() : "null";
        }
    }
}
