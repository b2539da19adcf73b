namespace ToolControlDatabase
{
    internal static partial class DeviceSchema
    {
        /// <summary>
        /// The tool tables: tools, their issues, statuses, maintenances, tags and kit members, and
        /// the part numbers (default and master tools) they belong to. Dates are TEXT in ISO-8601
        /// round-trip ("o") format, always UTC.
        /// </summary>
        internal static readonly TableDefinition[] Tools =
        {
            new TableDefinition("Tools", "ID INTEGER PRIMARY KEY", "MasterToolID INTEGER", "DefaultToolID INTEGER", "HomeLocationID INTEGER",
                "DeviceLocationID INTEGER", "PocketID INTEGER", "SerialNumber TEXT", "CustomerID TEXT", "User01 TEXT", "User02 TEXT",
                "Quantity REAL NOT NULL DEFAULT 1", "MinimumQuantity REAL", "ColorTag INTEGER", "Deactivated INTEGER NOT NULL DEFAULT 0"),
            new TableDefinition("IssuedTools", "ID INTEGER PRIMARY KEY", "ToolID INTEGER NOT NULL", "EmployeeID INTEGER", "LocationID INTEGER",
                "GenericID INTEGER", "WorkOrder TEXT", "LoggingToolID INTEGER", "Quantity REAL NOT NULL DEFAULT 1", "DateIssued TEXT"),
            new TableDefinition("Tags", "ID INTEGER PRIMARY KEY", "Tag TEXT NOT NULL", "ToolID INTEGER"),
            new TableDefinition("ToolStatus", "ID INTEGER PRIMARY KEY", "ToolID INTEGER NOT NULL", "StatusID INTEGER NOT NULL", "EmployeeID INTEGER",
                "DateApplied TEXT", "Info INTEGER"),
            new TableDefinition("ToolMaintenance", "ID INTEGER PRIMARY KEY", "ToolID INTEGER NOT NULL", "MasterMaintenanceID INTEGER", "NextDue TEXT"),
            new TableDefinition("ToolsParentChild", "ID INTEGER PRIMARY KEY", "ParentID INTEGER NOT NULL", "ChildID INTEGER", "TopParentID INTEGER",
                "LocationGenericsID INTEGER"),
            new TableDefinition("MasterTools", "ID INTEGER PRIMARY KEY", "PartNumber TEXT", "Description TEXT", "IssueBehavior INTEGER NOT NULL DEFAULT 0",
                "IssueUnit INTEGER", "IssueVerify INTEGER", "ReturnVerify INTEGER"),
            new TableDefinition("MasterTools_Certifications", "MasterToolID INTEGER NOT NULL", "CertificationID INTEGER NOT NULL"),
            new TableDefinition("MasterToolsParentChild", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("MasterMaintenance", "ID INTEGER PRIMARY KEY", "MasterToolID INTEGER NOT NULL", "MaintenanceTypeID INTEGER",
                "WarningDays INTEGER NOT NULL DEFAULT 0"),
            new TableDefinition("DefaultTools", "ID INTEGER PRIMARY KEY", "PartNumber TEXT", "Description TEXT", "MasterIdDefault INTEGER",
                "IssueBehavior INTEGER NOT NULL DEFAULT 0"),
            new TableDefinition("Verifications", "ID INTEGER PRIMARY KEY"),
        };
    }
}
