// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>How the user joining the device to the service proves who they are.</summary>
    public enum CredentialAuthenticationType
    {
        Badge = 0,
        UserLogin = 1
    }
}
