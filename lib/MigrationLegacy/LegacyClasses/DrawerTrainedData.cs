namespace MigrationLegacy.LegacyClasses
{
    /// <summary>Which training a drawer (DrawerID, 1-based) completed on the older software.</summary>
    public class DrawerTrainedData
    {
        public int DrawerID { get; set; }
        public bool CamerasTrained { get; set; }
        public bool AbsentSigTrained { get; set; }
        public bool PresentSigTrained { get; set; }
    }
}
