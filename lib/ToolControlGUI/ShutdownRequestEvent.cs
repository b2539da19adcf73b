using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI.Shared.Devices;

namespace ToolControlGUI
{
    /// <summary>Asks the device to shut down, restart or reinitialize; the payload says how and why.</summary>
    public class ShutdownRequestEvent : CompositePresentationEvent<ShutdownRequestInfo>
    {
    }
}
