using System;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI.Diagnostics;

// Events between the screens and the connection to the service.
namespace ToolControlGUI
{
    /// <summary>
    /// Asks the service connection to exchange pending updates now; the payload is true to skip
    /// its wait timer.
    /// </summary>
    public class ServiceConnectionPulseEvent : CompositePresentationEvent<bool>
    {
    }

    /// <summary>A call to the service failed on a faulted channel; the payload is not used.</summary>
    public class ServiceConnectionFaultedEvent : CompositePresentationEvent<object>
    {
    }

    /// <summary>The link to the service went up or down; the payload is true when connected.</summary>
    public class ServiceConnectionStatusUpdatedEvent : CompositePresentationEvent<bool>
    {
    }

    /// <summary>
    /// Asks the service connection to test itself; the payload receives the monitor of each test.
    /// </summary>
    public class ServiceDiagnosticsRequestEvent : CompositePresentationEvent<Action<DiagnosticTestMonitor>>
    {
    }

    /// <summary>Pauses (true) or resumes (false) sending pending updates to the service.</summary>
    public class ServicePendingUpdatePauseRequestEvent : CompositePresentationEvent<bool>
    {
    }
}
