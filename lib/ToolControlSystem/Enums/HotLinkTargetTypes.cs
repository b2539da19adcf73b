// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>Where a hot link (dashboard or report link) navigates to.</summary>
    public enum HotLinkTargetTypes
    {
        Standard = 0,
        AdminSignatureReward = 1,
        DashboardTitle = 2,
        DashboardWidget = 3,
        DevicePersonalToolsReportSettings = 4,
        EmployeeMainListPersonalTools = 5,
        EmployeeMainListSelection = 6,
        EmployeeMainListToolTransfers = 7,
        MaximizeApplication = 8,
        ReportDashboardCategory = 9,
        SpecificEmployeeData = 10,
        ToolResize = 11
    }
}
