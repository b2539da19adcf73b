using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlSystem.Wcf;

// Events saying that data changed in the database or at the service.
namespace ToolControlGUI
{
    /// <summary>An employee changed in the database; the payload is the employee's id.</summary>
    public class EmployeeUpdateEvent : CompositePresentationEvent<int>
    {
    }

    /// <summary>A location changed in the database; the payload is the location's id.</summary>
    public class LocationUpdateEvent : CompositePresentationEvent<int>
    {
    }

    /// <summary>The service parameters changed in the database; the payload is the new set.</summary>
    public class ServiceParametersUpdateEvent : CompositePresentationEvent<WcfServiceParameters>
    {
    }

    /// <summary>Master tools changed; the payload holds their ids.</summary>
    public class MasterToolUpdateEvent : CompositePresentationEvent<List<int>>
    {
    }

    /// <summary>The maintenance of master tools changed; the payload holds the master tools' ids.</summary>
    public class MasterMaintenanceUpdateEvent : CompositePresentationEvent<List<int>>
    {
    }

    /// <summary>File-transfer requests changed in the database; the payload holds the requests.</summary>
    public class FileTransferRequestUpdateEvent : CompositePresentationEvent<object[]>
    {
    }

    /// <summary>The licence was read again; the payload is not used.</summary>
    public class LicenseRefreshedEvent : CompositePresentationEvent<object>
    {
    }

    /// <summary>The user changed the clock; the payload is not used.</summary>
    public class UserChangedTimeEvent : CompositePresentationEvent<object>
    {
    }
}
