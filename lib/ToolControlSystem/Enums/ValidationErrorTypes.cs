// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>What is wrong with a validated value.</summary>
    public enum ValidationErrorTypes
    {
        // The value is already used elsewhere.
        Duplicate = 0,
        NotUnique = Duplicate,
        ExistsAlready = Duplicate,

        IntegrityViolation = 1,
        OutOfRange = 2
    }
}
