namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The kinds of device event log. Each number is stable (the service keeps it); an event's
    /// <see cref="EventLogTypes"/> number is its category's number times 100 plus the event.
    /// </summary>
    public enum EventLogCategories
    {
        None = 0,
        /// <summary>Sessions, unlocking, doors and drawers, refused credentials.</summary>
        Access = 1,
        /// <summary>Program start and shutdown.</summary>
        Power = 2,
        Audit = 3,
        /// <summary>Changes to the device's hardware layout (drawer heights, kiosk doors).</summary>
        Configuration = 4,
        /// <summary>Drawer and tool (signature) training.</summary>
        Training = 5,
        /// <summary>Camera settings.</summary>
        Calibration = 6,
        Diagnostics = 7,
        /// <summary>Tools in process at a kiosk (tracking bags).</summary>
        ToolProcess = 8,
        /// <summary>Confirmations of which tool is in a pocket or returned.</summary>
        ToolConfirmation = 9,
        /// <summary>Changes to device parameters.</summary>
        Parameter = 10,
        Battery = 11,
        /// <summary>Tool data changed while syncing with the service.</summary>
        ToolSync = 12,
        ToolStatus = 13
    }
}
