using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlGUI.Events
{
    /// <summary>Pockets were changed in the database; the payload is their ids.</summary>
    public class PocketUpdateEvent : CompositePresentationEvent<List<int>>
    {
    }
}
