using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlGUI
{
    /// <summary>Tools changed in the database; the payload holds their ids.</summary>
    public class ToolUpdateEvent : CompositePresentationEvent<List<int>>
    {
    }
}
