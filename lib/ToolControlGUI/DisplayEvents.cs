using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

// Events of a display (its language, its window, who and where it is for), published on the
// display manager's EventManager.
namespace ToolControlGUI
{
    /// <summary>The display's language changed; the payload is the new language.</summary>
    public class CultureChangedEvent : CompositePresentationEvent<Languages>
    {
    }

    /// <summary>Asks the main window to build its display manager anew; the payload is not used.</summary>
    public class WindowReinitializeRequestEvent : CompositePresentationEvent<object>
    {
    }

    /// <summary>The display's current employee changed; the payload is the new one.</summary>
    public class CurrentEmployeeUpdatedEvent : CompositePresentationEvent<WcfEmployee>
    {
    }

    /// <summary>The display's current location changed; the payload is the new one.</summary>
    public class CurrentLocationUpdatedEvent : CompositePresentationEvent<WcfLocation>
    {
    }

    /// <summary>Asks the display to go to a hot-link target; the payload names the target.</summary>
    public class HotLinkRequestEvent : CompositePresentationEvent<HotLinkNavigationInfo>
    {
    }
}
