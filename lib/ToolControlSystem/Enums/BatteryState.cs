// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlSystem.Enums
{
    /// <summary>The state of one battery slot, as the battery board or a simulator reports it.</summary>
    public enum BatteryState
    {
        // No battery in the slot.
        NotPresent = 0,
        UnknownNotPresent = NotPresent,
        N_A = NotPresent,
        Empty = NotPresent,

        // Present and healthy, neither charging nor discharging.
        Connected = 1,
        INSERTED = Connected,
        IssueFree = Connected,

        Charging = 2,
        CHARGING = Charging,

        Discharging = 3,
        DISCHARGING = Discharging,

        // Present but drained: it must be recharged before it can back the device up.
        RechargeRequired = 4,
        Dead = RechargeRequired,

        // Present but broken.
        Failed = 5
    }
}
