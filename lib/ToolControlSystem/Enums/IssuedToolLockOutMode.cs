// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Whether a tool crib refuses a user who still holds issued tools.</summary>
    public enum IssuedToolLockOutMode
    {
        Off = 0,
        Normal = 1
    }
}
