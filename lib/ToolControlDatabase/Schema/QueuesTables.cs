namespace ToolControlDatabase
{
    internal static partial class DeviceSchema
    {
        /// <summary>
        /// The device's upload queues to the service. IDs only grow (AUTOINCREMENT), so they give
        /// the queue order; times are INTEGER UTC ticks.
        /// </summary>
        internal static readonly TableDefinition[] Queues =
        {
            new TableDefinition("PendingUpdates",
                "ID INTEGER PRIMARY KEY AUTOINCREMENT",
                "UpdateType INTEGER NOT NULL DEFAULT 0",
                "UpdateID INTEGER NOT NULL DEFAULT 0",
                "ToolID INTEGER NOT NULL DEFAULT 0",
                "LocationID INTEGER NOT NULL DEFAULT 0",
                "TimeUpdated INTEGER NOT NULL DEFAULT 0"),
            // One event log a row, as the XML of its data contract.
            new TableDefinition("EventLog",
                "ID INTEGER PRIMARY KEY AUTOINCREMENT",
                "Data TEXT NOT NULL DEFAULT ''"),
            new TableDefinition("FileTransferRequests",
                "ID INTEGER PRIMARY KEY AUTOINCREMENT",
                "Type INTEGER NOT NULL DEFAULT 0",
                "TypeIndex INTEGER NOT NULL DEFAULT 0",
                "FileName TEXT",
                "SerialNumber TEXT",
                "DownloadFromService INTEGER NOT NULL DEFAULT 0",
                "StartTime INTEGER",
                "EndTime INTEGER",
                "TimeStampTicks INTEGER NOT NULL DEFAULT 0"),
            // Only cleared by the first commit (DevicePreServiceJoinPrepper); nothing reads or writes its rows yet.
            new TableDefinition("LocalFileServers",
                "ID INTEGER PRIMARY KEY"),
        };
    }
}
