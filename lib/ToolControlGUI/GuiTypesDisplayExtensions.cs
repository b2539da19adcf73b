using ToolControlSystem;

namespace ToolControlGUI
{
    /// <summary>How each GUI type's screen is laid out.</summary>
    public static class GuiTypesDisplayExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when the GUI type runs on a screen standing upright (taller than wide): the tool
        /// kiosk's tower. Menus there lay their buttons out in 8 rows of 2 instead of 4 rows of 4.
        /// </summary>
        public static bool DisplayIsPortraitMode(this GuiTypes guiType)
        {
            return guiType == GuiTypes.Kiosk;
        }
    }
}
