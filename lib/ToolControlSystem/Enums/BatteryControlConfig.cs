// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>
    /// What backs a device up when AC power is lost. Toolboxes, lockers and the simulators name
    /// the same configurations differently; those names share one value.
    /// </summary>
    public enum BatteryControlConfig
    {
        Unknown = 0,

        // No battery system: the device shuts down as soon as AC power is lost.
        None = 1,
        Normal = None,
        Disabled = None,

        // Only the UPS slot battery.
        UpsOnly = 2,
        UpsFallBack = UpsOnly,
        UPS = UpsOnly,

        // Only the external (non-UPS) batteries.
        BatteryOnly = 3,
        AltFallBack = BatteryOnly,

        // The UPS slot battery and the external batteries.
        Hybrid = 4,
        Bist = Hybrid,
        ComponentHasUpsAndBatteries = Hybrid,
        UpsAndInternalBatteries = Hybrid
    }
}
