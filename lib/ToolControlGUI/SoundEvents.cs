using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>Asks the display's sound manager to play a sound.</summary>
    public class SoundRequestEvent : CompositePresentationEvent<SoundInfo>
    {
    }

    /// <summary>Stops the repeating of a sound started with a repeating <see cref="SoundInfo.PlayOptions"/>.</summary>
    public class SoundStopNagRequestEvent : CompositePresentationEvent<SoundFiles>
    {
    }
}
