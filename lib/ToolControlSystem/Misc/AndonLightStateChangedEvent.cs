using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlSystem.Misc
{
    /// <summary>The andon light state of the device's location changed (published by AndonLightMonitor).</summary>
    public class AndonLightStateChangedEvent : CompositePresentationEvent<AndonLightStates>
    {
    }
}
