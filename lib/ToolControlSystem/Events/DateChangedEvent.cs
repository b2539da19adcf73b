using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlSystem.Events
{
    /// <summary>The local date changed (midnight passed); the payload is not used.</summary>
    public class DateChangedEvent : CompositePresentationEvent<object>
    {
    }
}
