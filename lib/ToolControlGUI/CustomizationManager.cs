namespace ToolControlGUI
{
    /// <summary>
    /// The screen customizations in force on a display. The device applies none of the service's
    /// screen customizations (it only stores them for the service), so the device's manager is
    /// empty.
    /// </summary>
    public class CustomizationManager
    {
    }
}
