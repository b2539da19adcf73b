/*
 * Declares the device's typed event channels, each a nested subclass of Prism's
 * CompositePresentationEvent<T> whose type argument is the payload handed to subscribers. Code
 * obtains the shared instance through the event aggregator's GetEvent<T>() and publishes or
 * subscribes on it, so the class type itself is the key linking publisher and subscriber. The
 * classes add no members; nesting them in Events means they are written Events.Name, and code in
 * this namespace needing ToolControlSystem.Events must qualify it fully.
 */
using System.Collections.Generic;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlGUI;
using ToolControlGUI.Printer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlDevice;

public class Events
{
    public class LogInScanRouteRequestEvent : CompositePresentationEvent<Login.LogInScanRouteRequest>
    {
    }

    public class LogInStartEvent : CompositePresentationEvent<WcfEmployee>
    {
    }

    public class LogInStartKioskEvent : CompositePresentationEvent<WcfDropOffDeviceLogInInfo>
    {
    }

    public class FrontDoorUnlockRequestEvent : CompositePresentationEvent<WcfEmployee>
    {
    }

    public class LogInCompleteEvent : CompositePresentationEvent<Login.LogInCompleteData>
    {
    }

    /// <summary>
    /// The object payload carries no typed data, so subscribers treat this event as a signal.
    /// </summary>
    public class LogOutCompleteEvent : CompositePresentationEvent<object>
    {
    }

    public class RfidHardwareReadyForLogout : CompositePresentationEvent<bool>
    {
    }

    public class SoftwareUpdatePendingEvent : CompositePresentationEvent<string>
    {
    }

    public class BatteryStatusUpdatedEvent : CompositePresentationEvent<Hardware.BatteryStatus.BatteryControlStatus>
    {
    }

    public class DrawerTrainingSignaturesUpdatedEvent : CompositePresentationEvent<int>
    {
    }

    public class InvalidateCachedPocketsForDrawerDataEvent : CompositePresentationEvent<int>
    {
    }

    /// <summary>
    /// Subscribers can read the new mode's behaviour through the DeviceOperatingModes extension
    /// methods, which throw for unlisted modes.
    /// </summary>
    public class ChangeDeviceOperatingModeEvent : CompositePresentationEvent<DeviceOperatingModes>
    {
    }

    public class ToolDetectionDataProcessingCompleteEvent : CompositePresentationEvent<ToolDetectionMonitor.ToolBoxDrawerProcessingCompleteEventData>
    {
    }

    public class ToolDetectionDataAvailableEvent : CompositePresentationEvent<ToolDetectionSummaryData>
    {
    }

    public class PrintersUpdateEvent : CompositePresentationEvent<List<PrinterConfig>>
    {
    }

    public class SpontaneousUnlockedEvent : CompositePresentationEvent<object>
    {
    }

    public class SimulatorDrawerTrainingInfoEvent : CompositePresentationEvent<DrawerSignatureCollectionModes>
    {
    }

    public class KioskInfoUpdatedEvent : CompositePresentationEvent<WcfKioskInfo>
    {
    }

    public class KioskUserErrorReportedEvent : CompositePresentationEvent<object>
    {
    }

    public class TipProcessTransitionEvent : CompositePresentationEvent<bool>
    {
    }

    public class AuditStateUpdateEvent : CompositePresentationEvent<StateManagers.AbstractAuditManager.AuditStateUpdate>
    {
    }
}
