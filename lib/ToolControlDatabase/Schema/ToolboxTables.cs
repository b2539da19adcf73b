namespace ToolControlDatabase
{
    /// <summary>
    /// The optical toolbox's trained data: the drawers' pockets, their signatures and regions of
    /// interest, the pallet relations between pockets, and each drawer's training and scan state.
    /// Dates are TEXT in the round-trip ("o") format, in UTC. Ids below 100000 are the device's
    /// own, from 100000 up a service's.
    /// </summary>
    internal static partial class DeviceSchema
    {
        internal static readonly TableDefinition[] Toolbox =
        {
            new TableDefinition("Pockets", "ID INTEGER PRIMARY KEY", "LocationID INTEGER", "Drawer INTEGER NOT NULL DEFAULT 0", "ROIID INTEGER NOT NULL DEFAULT 0",
                "FoamFileSNumber INTEGER", "FoamFilePartNumber TEXT", "MasterToolID INTEGER NOT NULL DEFAULT 0", "Tolerance INTEGER"),
            new TableDefinition("PocketSignatures", "PocketID INTEGER PRIMARY KEY", "TrainingType INTEGER NOT NULL DEFAULT 0", "Signature TEXT", "TimeUpdated TEXT"),
            new TableDefinition("ROIs", "ID INTEGER PRIMARY KEY", "X INTEGER NOT NULL DEFAULT 0", "Y INTEGER NOT NULL DEFAULT 0",
                "Width INTEGER NOT NULL DEFAULT 0", "Height INTEGER NOT NULL DEFAULT 0"),
            new TableDefinition("Pallets", "PalletPocketID INTEGER NOT NULL", "ToolPocketID INTEGER NOT NULL", "LocationID INTEGER"),
            new TableDefinition("DrawerData", "DrawerNumber INTEGER PRIMARY KEY", "ValidCameraTraining INTEGER NOT NULL DEFAULT 0",
                "ValidSignatureTraining INTEGER NOT NULL DEFAULT 0", "BadScan INTEGER NOT NULL DEFAULT 0", "BadScanDateTime TEXT"),
        };
    }
}
