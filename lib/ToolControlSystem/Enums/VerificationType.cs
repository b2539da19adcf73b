// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>What a tool verification request checks.</summary>
    public enum VerificationType
    {
        VerificationNotNeeded = 0,

        IssueVerification = 1,
        Issue = IssueVerification,

        ReturnVerification = 2,
        PreverifyToolReturnVerificationNeeded = 3,
        PreverifyToolReturnVerificationNotNeeded = 4
    }
}
