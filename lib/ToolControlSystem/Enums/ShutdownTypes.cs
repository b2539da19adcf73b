// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    public enum ShutdownTypes
    {
        Normal = 0,
        LowBattery = 1,
        EmergencyBattery = 2,
        Restart = 3,
        Power = 4,
        Reinitialize = 5,
        Update = 6,
        Deactivate = 7,
        Custom = 8,
        Sleep = 9,
        LogShutdown = 10,

        // Lock fail dialog "Shutdown" button: a normal power-off.
        Shutdown = Normal,

        // BatteryStatusMonitor: low-battery shutdown with prompting.
        BatteryStatusLowShutdown = LowBattery,

        // BatteryStatusMonitor: critical battery, immediate shutdown.
        BatteryStatusCriticalShutdown = EmergencyBattery,

        // Windows session ending: the handler logs it as a completed Windows session.
        WindowsSessionChange = Restart,

        // Initialization error overlay: log the shutdown and close the program, no OS action.
        LogShutdownAndCloud = Reinitialize,

        // Software update accepted (main loop and service join): run the updater.
        SoftwareUpdate = Update,
        ShutdownComplete = Update,

        // Service reports the device deactivated.
        ServiceDeactivation = Deactivate,

        // Window reinitialize: no OS action, the program keeps running and the callback recreates the mediator.
        DeviceWindowReinitialize = Custom,

        // Battery recovered: cancels a pending low-battery shutdown (only Sleep overrides LowBattery).
        BatteryCanceled = Sleep
    }
}
