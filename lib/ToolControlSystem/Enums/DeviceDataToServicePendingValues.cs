using System;

// Member names are those the first-commit callers in src/ use.
namespace ToolControlSystem.Enums
{
    /// <summary>Which of the device's upload queues hold rows for the service.</summary>
    [Flags]
    public enum DeviceDataToServicePendingValues
    {
        None = 0,
        /// <summary>Event logs (table EventLog) or pending updates (table PendingUpdates) are queued.</summary>
        EventLogOrPendingUpdate = 1,
        /// <summary>File transfer requests (table FileTransferRequests) are queued.</summary>
        FileTransfer = 2,
    }
}
