using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlGUI.Events
{
    /// <summary>
    /// Event logs were queued in the device database for the service; the payload holds them. The
    /// service connection wakes on it to upload them.
    /// </summary>
    public class EventUpdateEvent : CompositePresentationEvent<object[]>
    {
    }
}
