// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
// The values are stored as numbers in the kiosk preferences JSON: keep them stable.
namespace ToolControlSystem.Wcf
{
    /// <summary>The kind of one cell of a tool return kiosk's door layout.</summary>
    public enum FxModuleItemTypes
    {
        // No item (e.g. the type of the last placed item when nothing is left).
        Empty = 0,

        // A 4 × 24 cabinet that holds the other items; no latch.
        Frame = 1,
        LockerFrame = Frame,

        // A compartment with a latched door.
        Door = 2,

        // A blank panel; no latch.
        Other = 3,

        // The drop chute: a latched inlet door with a motorised chute behind it.
        DropChute = 4,
        DROP_CHUTE = DropChute,
        DropChuteMotor = DropChute,

        // The latched compartment the drop chute empties into; chute drops are recorded against it.
        DropChuteRetrieve = 5,
        LockPlaceholder = DropChuteRetrieve,

        // The latched drawer that holds the tracking bags and tags.
        TrackingBags = 6,
        BagTagDrawer = TrackingBags,
        PERSONAL_DRAWER = TrackingBags
    }
}
