// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Which drawer images the cameras collect during training, as the simulators are told.</summary>
    public enum DrawerSignatureCollectionModes
    {
        IdealImagesOnly = 0,
        StartingWith5pct = 1,
        OpenVisibleDrawer = 2,
        OpenNotVisibleDrawer = 3,
        PresenetSignature = 4,
        PresenetPalletSignature = 5,
        AbsentSignature = 6,
        AllCollectAlways = 7
    }
}
