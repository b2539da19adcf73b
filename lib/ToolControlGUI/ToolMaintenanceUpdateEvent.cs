using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlGUI
{
    /// <summary>A tool's maintenance changed in the database; the payload is the tool's id.</summary>
    public class ToolMaintenanceUpdateEvent : CompositePresentationEvent<int>
    {
    }
}
