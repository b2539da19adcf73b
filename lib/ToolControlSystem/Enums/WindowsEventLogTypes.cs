// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The Windows event logs the device can export. The service names one by its value
    /// (WcfFileTransferRequest.TypeIndex); the member name is the log's Windows name.
    /// </summary>
    public enum WindowsEventLogTypes
    {
        Application = 0,
        System = 1,
        Security = 2,
        Setup = 3
    }
}
