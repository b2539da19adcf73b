// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
using System;

namespace ToolControlSystem.Enums
{
    /// <summary>The portal events that take a camera picture; a set of them is kept as flags.</summary>
    [Flags]
    public enum PortalImageTriggerEvents
    {
        FrontDoorOpened = 1,
        FrontDoorClosed = 2,
        RfidBurstScan = 4,
        LightBeamBroken = 8,
        TakePortalImage_AfterStationRescan = 16
    }
}
