namespace ToolControlDatabase
{
    /// <summary>
    /// Employees, their badges, profiles and groups; the location tree; audit, status and
    /// maintenance types; and the other tables the first-commit SQL clears with them. Dates are TEXT
    /// in the round-trip ("o") format, in UTC. Link tables have no key of their own.
    /// </summary>
    internal static partial class DeviceSchema
    {
        internal static readonly TableDefinition[] People =
        {
            new TableDefinition("Employees", "ID INTEGER PRIMARY KEY", "FirstName TEXT", "LastName TEXT", "DisplayName TEXT", "Badge TEXT",
                "HomeLocationID INTEGER", "Language INTEGER"),
            new TableDefinition("Badges", "ID INTEGER PRIMARY KEY", "EmployeeID INTEGER", "Badge TEXT", "Expires TEXT"),
            new TableDefinition("EmployeeCertifications", "EmployeeID INTEGER", "CertificationID INTEGER"),
            new TableDefinition("EmployeeDefaultCustomizations", "EmployeeID INTEGER", "CustomizationID INTEGER"),
            new TableDefinition("Groups", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("Employees_Groups", "EmployeeID INTEGER", "GroupID INTEGER"),
            new TableDefinition("Profiles", "ID INTEGER PRIMARY KEY", "Permissions TEXT"),
            new TableDefinition("ProfilesGranting", "ProfileID INTEGER", "GrantedProfileID INTEGER"),
            new TableDefinition("Employees_Locations_Profiles", "EmployeeID INTEGER", "LocationID INTEGER", "ProfileID INTEGER"),
            new TableDefinition("Groups_Locations_Profiles", "GroupID INTEGER", "LocationID INTEGER", "ProfileID INTEGER"),

            new TableDefinition("Locations", "ID INTEGER PRIMARY KEY", "Name TEXT", "LocationType INTEGER", "CustomerID TEXT", "ContactID INTEGER",
                "Deactivated INTEGER NOT NULL DEFAULT 0"),
            new TableDefinition("LocationsClosure", "Ancestor INTEGER", "Descendant INTEGER", "Depth INTEGER"),
            new TableDefinition("LocationsContacts", "LocationID INTEGER", "EmployeeID INTEGER"),
            new TableDefinition("LocationDefaultCustomizations", "LocationID INTEGER", "CustomizationID INTEGER"),
            new TableDefinition("LocationGenerics", "ID INTEGER PRIMARY KEY", "Name TEXT"),
            new TableDefinition("LocationTemplates", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("LocationTemplates_Generics", "LocationTemplateID INTEGER", "GenericID INTEGER"),

            new TableDefinition("AuditTypes", "ID INTEGER PRIMARY KEY", "Name TEXT", "ToolType INTEGER", "ConfirmationType INTEGER",
                "AssumeConfirm INTEGER NOT NULL DEFAULT 0", "DualUser INTEGER NOT NULL DEFAULT 0", "CustomText TEXT"),
            new TableDefinition("AuditTypes_Locations", "AuditTypeID INTEGER", "LocationID INTEGER"),
            new TableDefinition("AuditTypes_MaintenanceTypes", "AuditTypeID INTEGER", "MaintenanceTypeID INTEGER"),
            new TableDefinition("AuditTypes_StatusTypes", "AuditTypeID INTEGER", "StatusTypeID INTEGER"),
            new TableDefinition("StatusTypes", "ID INTEGER PRIMARY KEY", "Name TEXT", "ReturnClearPrompt INTEGER NOT NULL DEFAULT 0"),
            new TableDefinition("MaintenanceTypes", "ID INTEGER PRIMARY KEY", "Name TEXT"),

            new TableDefinition("Shifts", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("Units", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("Certifications", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("CustomText", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("Notifications", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("Reports", "ID INTEGER PRIMARY KEY"),
            new TableDefinition("ScheduledReports", "ID INTEGER PRIMARY KEY", "ReportID INTEGER"),
            new TableDefinition("UserDefinedFields", "ID INTEGER PRIMARY KEY", "Target INTEGER", "Name TEXT"),
        };
    }
}
