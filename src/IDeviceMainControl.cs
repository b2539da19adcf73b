using ToolControlSystem.Enums;

namespace ToolControlDevice
{
    /// <summary>
    /// The main content of a device's main window (one per GUI type): the device's own screen under
    /// the overlays. A control is built in one language and is replaced when the display's language
    /// changes (see DeviceWindowManager.ReplaceMainControlIfNeeded).
    /// </summary>
    public interface IDeviceMainControl
    {
        /// <summary>The language the control was built in.</summary>
        Languages DisplayLanguage { get; }
    }
}
