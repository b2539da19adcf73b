// Member names are those the first-commit callers in src/ use.
namespace ToolControlSystem.Enums
{
    /// <summary>The kind of records a database stream request asks the service for.</summary>
    public enum DbStreamDataTypes
    {
        Batteries_AtLocation = 0,
        Customization = 1,
        CustomizationEmployeesRelation = 2,
        CustomizationLocationsRelation = 3,
        Device = 4,
        DeviceParameters_AtLocation = 5,
        Devices = 6,
        DrawerData = 7,
        Employee = 8,
        IssuedTools_AtLocation = 9,
        Location = 10,
        Pallets_AtLocation = 11,
        PocketSignatures_AtLocation = 12,
        Pockets_AtLocation = 13,
        Rois_AtLocation = 14,
        ToolMaintenance_AtLocation = 15,
        ToolParentChilds_AtLocation = 16,
        ToolStatus_AtLocation = 17,
        Tools_AtLocation = 18,
        // Tool displays of the tools issued to the employee (DataKey) that lock the employee out.
        ToolDisplays_IssuedToolLockOut = 19,
        // Tool displays of the tools the employee (DataKey) may drop off, as the employee DataKey2 sees them.
        ToolDisplays_DropOffCandidates = 20,
        // The process history of a tool in process (DataKey).
        ToolProcessHistory = 21,
    }
}
