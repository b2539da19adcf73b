using System;
using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Tools;

namespace ToolControlGUI
{
    /// <summary>
    /// Asks the hardware to verify tools on demand: the payload holds the candidate tools, the
    /// employee shown (if any) and the callback that receives the verification requests made.
    /// </summary>
    public class OnDemandConfirmVerificationRequestEvent : CompositePresentationEvent<Tuple<List<ToolDisplay>, int?, Action<List<VerificationRequest>>>>
    {
    }
}
