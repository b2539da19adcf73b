// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>What a set of user defined fields belongs to.</summary>
    public enum UserDefinedFieldTargets
    {
        Toolbox = 0
    }
}
