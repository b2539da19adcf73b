// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>The field a validation error is about.</summary>
    public enum FieldTypes
    {
        // The tool's RFID tag id.
        Tag = 0,
        TagIDKey = Tag,

        ColorTag = 1,
        CustomerId = 2,
        SerialNumber = 3,
        ToolAliasTrainingFlag = 4,

        // A pocket's detection tolerance (WcfPocketValidator).
        Tolerance = 5
    }
}
