using System;

// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>
    /// What a queued pending update (table PendingUpdates) asks the device to send to the service.
    /// The low bits name what changed, as the service files it; the device's update kinds that
    /// callers queue as a combination of those bits (a finished session, tool rows restored at a
    /// join) share the combination's value, so the upload switch handles them by their kind.
    /// </summary>
    [Flags]
    public enum PendingUpdateTypes
    {
        None = 0,

        // What changed, as the service files it.
        History_Insert = 1 << 0,
        Device = 1 << 1,
        DeviceParameters_Update = 1 << 2,
        ToolInventory_Update = 1 << 3,
        EventLog = 1 << 4,
        Transaction_Insert_If_Necessary = 1 << 5,
        Location_ToolAdditions = 1 << 6,
        Kiosk_ToolAdditions = 1 << 7,
        Location_ToolMaintActions = 1 << 8,
        Kiosk_ToolMaintActions = 1 << 9,
        Location_KitMemberChanges = 1 << 10,
        Kiosk_KitMemberChanges = 1 << 11,
        Location_ToolStsActions = 1 << 12,
        Kiosk_ToolStsActions = 1 << 13,

        // Device update kinds queued as a combination (AbstractDeviceInfo.EndSession, DbSyncerRestore).
        // A session (UpdateId = session id, TimeUpdated = its end) is history, device, parameters, inventory, events and transaction.
        SessionUpdate = History_Insert | Device | DeviceParameters_Update | ToolInventory_Update | EventLog | Transaction_Insert_If_Necessary,
        // Issued tool of ToolId (restored issued tools).
        ToolMaintenanceUpdate = Location_ToolAdditions | Kiosk_ToolAdditions,
        // Maintenance rows of ToolId (restored tool maintenance).
        ToolNonMaintenanceUpdate = Location_ToolMaintActions | Kiosk_ToolMaintActions,
        // Kit children of the parent ToolId (restored kits).
        KitToolUpdate = Location_KitMemberChanges | Kiosk_KitMemberChanges,
        // Status rows of ToolId (restored tool statuses).
        StatusUpdate = Location_ToolStsActions | Kiosk_ToolStsActions,

        // Device update kinds with a value of their own, above the bits.
        DefaultToolUpdate = 0x10000 | 1,
        DeviceDrawer = 0x10000 | 2,
        DeviceParameters = 0x10000 | 3,
        PocketUpdate = 0x10000 | 4,
        DrawerUpdate = 0x10000 | 5,
        PocketSignaturesUpdate = 0x10000 | 6,
        ToolUpdate = 0x10000 | 7,
        QuantityUpdate = 0x10000 | 8,
        PocketIdUpdate = 0x10000 | 9,
        ToolDeactivateUpdate = 0x10000 | 10,
        ToolResponsibilityUpdate = 0x10000 | 11,
        BatteryUpdate = 0x10000 | 12,
        DrawerRoisUpdate = 0x10000 | 13,
        DeviceActivation = 0x10000 | 14,
        JoinFilesRequest = 0x10000 | 15,

        // A drawer's rectangles were rescaled (DrawerRoiCorrectionVM, UpdateId = drawer): its ROIs go up again.
        RoiScaleFactor = DrawerRoisUpdate,
    }
}
