using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI.HardwareInterfaces;

// Events of the badge and tag scanners.
namespace ToolControlGUI
{
    /// <summary>A scanner read a badge or tag; the payload is the scan.</summary>
    public class UserScanReceivedEvent : CompositePresentationEvent<UserScanData>
    {
    }

    /// <summary>Scans are to be ignored (true) or handled again (false) by the login.</summary>
    public class UserScanIgnoreEvent : CompositePresentationEvent<bool>
    {
    }

    /// <summary>
    /// A screen asks for (true) or gives back (false) the next scan, which then goes to it instead
    /// of the login.
    /// </summary>
    public class UserScanRequestEvent : CompositePresentationEvent<bool>
    {
    }
}
