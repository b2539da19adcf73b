// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem
{
    public enum GuiTypes
    {
        None = 0,
        ToolCrib = 1,
        ToolboxLocker = 2,
        Kiosk = 3,
        Portal = 4,
        Standalone = 5,
        CheckOutDevice = 6,
        ToolControl = 7,
        ToolboxBL = 8,
        ToolboxSS = 9,
        ToolBalancer20 = 10
    }
}
