// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Which drawer images the toolbox cameras send and keep.</summary>
    public enum ImageStorageOptions
    {
        BestImages = 0,
        istFullResolution = 1
    }
}
