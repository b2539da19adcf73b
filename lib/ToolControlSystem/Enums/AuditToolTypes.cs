// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Which tools an audit type asks the user to confirm. Toolbox audits spell the names in
    /// capitals; those spellings share one value with the locker names.
    /// </summary>
    public enum AuditToolTypes
    {
        None = 0,
        NONE = None,

        Issued = 1,
        ISSUED = Issued,

        Maintenance = 2,
        MAINTAINED = Maintenance,

        Status = 3,
        STATUS = Status,

        ALERT = 4,
        Everything = 5,
        NearbyTools = 6
    }
}
