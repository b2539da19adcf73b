/*
 * Maps each DeviceOperatingModes value to the yes/no switches the device checks: whether optical
 * tool detection runs, whether the auto-logout timer pauses, whether logins are refused, whether
 * locker door and spontaneous lock events are handled, and whether the issued-tool picture is
 * shown when a drawer opens. Each method is a standalone switch with no shared state, so they can
 * be called in any order. Every switch lists all seven modes and throws for anything else, so a
 * new mode must be added to every method.
 */
using System;

namespace ToolControlDevice;

public static class DeviceOperatingModesExtensionMethods
{
    /// <summary>
    /// Only Normal, Audit and ServiceConnectionDiagnostics run detection; training, calibration,
    /// configuration and plain diagnostics return false.
    /// </summary>
    public static bool PerformOpticalToolDetection(this DeviceOperatingModes mode)
    {
        switch (mode)
        {
            case DeviceOperatingModes.Normal:
            case DeviceOperatingModes.Audit:
            case DeviceOperatingModes.ServiceConnectionDiagnostics:
                return true;
            case DeviceOperatingModes.DrawerTraining:
            case DeviceOperatingModes.Calibration:
            case DeviceOperatingModes.Configuration:
            case DeviceOperatingModes.Diagnostics:
                return false;
            default:
                // Reached for any value not listed, including integers cast to the enum; the
                // message is the member name or, for an undefined value, its number.
                throw new NotImplementedException(mode.ToString());
        }
    }

    /// <summary>
    /// Normal is the only mode that leaves the timer running; every other listed mode returns true
    /// to pause it.
    /// </summary>
    public static bool SuspendAutoLogoutTimer(this DeviceOperatingModes mode)
    {
        switch (mode)
        {
            case DeviceOperatingModes.Normal:
                return false;
            case DeviceOperatingModes.DrawerTraining:
            case DeviceOperatingModes.Calibration:
            case DeviceOperatingModes.Audit:
            case DeviceOperatingModes.Configuration:
            case DeviceOperatingModes.Diagnostics:
            case DeviceOperatingModes.ServiceConnectionDiagnostics:
                return true;
            default:
                throw new NotImplementedException(mode.ToString());
        }
    }

    /// <summary>
    /// Differs from SuspendAutoLogoutTimer only for ServiceConnectionDiagnostics, which accepts
    /// logins while still pausing the auto-logout timer.
    /// </summary>
    public static bool BlockLoginRequests(this DeviceOperatingModes mode)
    {
        switch (mode)
        {
            case DeviceOperatingModes.DrawerTraining:
            case DeviceOperatingModes.Calibration:
            case DeviceOperatingModes.Audit:
            case DeviceOperatingModes.Configuration:
            case DeviceOperatingModes.Diagnostics:
                return true;
            case DeviceOperatingModes.Normal:
            case DeviceOperatingModes.ServiceConnectionDiagnostics:
                return false;
            default:
                throw new NotImplementedException(mode.ToString());
        }
    }

    /// <summary>
    /// Diagnostics is the only listed mode that ignores door changes; ProcessSpontaneousLockEvents
    /// gives an identical answer for every mode.
    /// </summary>
    public static bool ProcessLockerDoorChangeEvents(this DeviceOperatingModes mode)
    {
        switch (mode)
        {
            case DeviceOperatingModes.Normal:
            case DeviceOperatingModes.DrawerTraining:
            case DeviceOperatingModes.Calibration:
            case DeviceOperatingModes.Audit:
            case DeviceOperatingModes.Configuration:
            case DeviceOperatingModes.ServiceConnectionDiagnostics:
                return true;
            case DeviceOperatingModes.Diagnostics:
                return false;
            default:
                throw new NotImplementedException(mode.ToString());
        }
    }

    public static bool ProcessSpontaneousLockEvents(this DeviceOperatingModes mode)
    {
        switch (mode)
        {
            case DeviceOperatingModes.Normal:
            case DeviceOperatingModes.DrawerTraining:
            case DeviceOperatingModes.Calibration:
            case DeviceOperatingModes.Audit:
            case DeviceOperatingModes.Configuration:
            case DeviceOperatingModes.ServiceConnectionDiagnostics:
                return true;
            case DeviceOperatingModes.Diagnostics:
                return false;
            default:
                throw new NotImplementedException(mode.ToString());
        }
    }

    /// <summary>
    /// True only for Normal and Audit, a subset of the detection modes:
    /// ServiceConnectionDiagnostics runs detection but shows no picture.
    /// </summary>
    public static bool ShowUserIssuedToolPictureOnDrawerOpen(this DeviceOperatingModes mode)
    {
        switch (mode)
        {
            case DeviceOperatingModes.Normal:
            case DeviceOperatingModes.Audit:
                return true;
            case DeviceOperatingModes.DrawerTraining:
            case DeviceOperatingModes.Calibration:
            case DeviceOperatingModes.Configuration:
            case DeviceOperatingModes.Diagnostics:
            case DeviceOperatingModes.ServiceConnectionDiagnostics:
                return false;
            default:
                throw new NotImplementedException(mode.ToString());
        }
    }
}
