// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>The kind of a location: a device, a place, a person or a container of tools.</summary>
    public enum LocationTypes
    {
        Undetermined = 0,

        // A camera toolbox.
        Toolbox = 1,
        OpticalToolbox = Toolbox,

        // An RFID locker.
        Locker = 2,
        RfidCabinet = Locker,

        ToolCrib = 3,
        ToolKiosk = 4,
        Portal = 5,
        ToolTower = 6,
        Carousel = 7,
        Bluetooth = 8,
        Service = 9,
        Shipping = 10,
        Employee = 11,
        Kit = 12,
        Tool = 13,

        // The administrative node of a tree, whose nearest one LocationTreeDb.GetAdminAncestorId looks for.
        Admin = 14
    }
}
