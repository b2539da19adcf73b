namespace ToolControlDatabase
{
    /// <summary>
    /// The device's own tables: its parameters, the service parameters, the devices of the site,
    /// location configs, batteries and screen customizations. Dates are TEXT in the round-trip ("o")
    /// format (UTC where the program keeps UTC), yes/no values INTEGER 0/1, enums INTEGER.
    /// </summary>
    internal static partial class DeviceSchema
    {
        internal static readonly TableDefinition[] Device =
        {
            // One row per ParameterNamesDevice value (ParameterId is its number), with a slot of each type.
            new TableDefinition("DeviceParameters", "ParameterId INTEGER PRIMARY KEY", "StringValue TEXT", "DateTimeValue TEXT",
                "IntValue INTEGER", "DoubleValue REAL", "BoolValue INTEGER"),
            // A single row (Id 1) of what the service set for all devices.
            new TableDefinition("ServiceParameters", "Id INTEGER PRIMARY KEY", "DeviceBanner TEXT", "CardScannerConfig INTEGER",
                "IssuedToolsPastDueTimeLength INTEGER", "DeviceBatteryControlShutdownDelaySeconds INTEGER"),
            new TableDefinition("Devices", "SerialNumber TEXT PRIMARY KEY", "InventoryLocationID INTEGER", "ToolID INTEGER",
                "Locked INTEGER NOT NULL DEFAULT 0", "LastConnect TEXT", "DetectionTolerance INTEGER NOT NULL DEFAULT 0",
                "PcInformation TEXT", "OsInformation TEXT", "HwInformation TEXT"),
            // A column left null reads as the default config's value.
            new TableDefinition("Configs", "LocationID INTEGER PRIMARY KEY", "Language INTEGER", "AudioAlertLevel INTEGER",
                "IssuedToolLockOut INTEGER", "ArchiveImageQuality INTEGER", "ImageStorageOptions INTEGER", "ReturnOthersToolPrompt INTEGER",
                "CompleteDrawerOpenForce INTEGER", "CompleteCribSessionOnBadgeScan INTEGER", "CribSessionTimeoutSeconds INTEGER",
                "PortalSessionTimeoutSeconds INTEGER", "LogOutAlertWarning INTEGER"),
            // One row per location, UPS flag and slot.
            new TableDefinition("Batteries", "LocationID INTEGER", "Slot INTEGER", "UpsSlot INTEGER NOT NULL DEFAULT 0", "SerialNumber TEXT",
                "BatteryState INTEGER", "ChargeLevel INTEGER", "ChargeCapacity INTEGER", "ManufacturingDate TEXT", "TemperatureDegF REAL",
                "SafetyStatus INTEGER", "ChargingStatus INTEGER", "LastUpdatedTime TEXT"),
            // EmployeeDefaultCustomizations and LocationDefaultCustomizations (EmployeeID / LocationID, CustomizationID),
            // which CustomizationDb also writes, are defined with the people tables.
            new TableDefinition("Customizations", "ID INTEGER PRIMARY KEY", "Name TEXT", "Data TEXT"),
        };
    }
}
