/*
 * Coordinates a device shutdown in two phases. Shutdown derives two flags from the request's mode,
 * one for pulling power and one for a graceful shutdown. It then hands off to the hardware layer
 * with OnHardwareLayerReadyForShutdown as the callback, or calls that callback directly when there
 * is no hardware layer. The callback records an event log entry, shows any warning overlay, shuts
 * down the mediator and runs the OS-level action. While the handler waits on hardware,
 * CancelShutdown can abort it; a shared lock and flag track that window, and subclasses supply how
 * service connection values are cleared.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Common;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice
{
    public abstract class AbstractShutdownHandler
    {
        private readonly ShutdownRequestInfo mShutdownInfo;

        private readonly GuiTypes mGuiType;

        /// <summary>
        /// Null when there is no current employee or its id is -1, so event logs carry no employee
        /// in either case.
        /// </summary>
        private readonly int? mEmployeeId;

        private readonly bool mIsSimulator;

        /// <summary>
        /// True only between handing the shutdown to the hardware layer and that layer's callback;
        /// CancelShutdown succeeds only inside this window.
        /// </summary>
        private bool mIsCancellable;

        /// <summary>
        /// Guards mIsCancellable. Shutdown holds it across the hardware call, so a concurrent
        /// cancel waits until the call returns. A callback made synchronously on the same thread
        /// can still take it, because C# locks are reentrant.
        /// </summary>
        private readonly object mLockObject = new object();

        protected IMediator mMediator;

        /// <summary>
        /// Gui type, simulator flag and employee id are read once here and reused during shutdown
        /// instead of being re-read from the mediator.
        /// </summary>
        protected AbstractShutdownHandler(IMediator mediator, ShutdownRequestInfo shutdownInfo)
        {
            mMediator = mediator;
            mShutdownInfo = shutdownInfo;
            mGuiType = mMediator.GuiType;
            // A missing hardware layer counts as real hardware, not a simulator.
            mIsSimulator = mMediator.HardwareLayer?.IsSimulatedHardware ?? false;
            mEmployeeId = mMediator.CurrentEmployee?.Id;
            if (mEmployeeId == -1)
            {
                mEmployeeId = null;
            }
        }

        public void Shutdown()
        {
            Log.Write(mShutdownInfo.LogInfo());
            bool isPowerShutoffTime = false;
            // Only LowBattery, EmergencyBattery and Normal ask the hardware to cut power.
            if (mShutdownInfo.ShutdownMode == ShutdownTypes.LowBattery || mShutdownInfo.ShutdownMode == ShutdownTypes.EmergencyBattery || mShutdownInfo.ShutdownMode == ShutdownTypes.Normal)
            {
                isPowerShutoffTime = true;
            }
            // With a debugger attached, power is never cut so the debugging session survives.
            if (isPowerShutoffTime && Debugger.IsAttached)
            {
                isPowerShutoffTime = false;
                Log.Write("Would have told hardware to pull power, but bypassing it since debugger is attached");
            }
            bool isGracefulShutdown = true;
            // Update, LowBattery and Deactivate are non-graceful; every other mode, including
            // EmergencyBattery, stays graceful.
            if (mShutdownInfo.ShutdownMode == ShutdownTypes.Update || mShutdownInfo.ShutdownMode == ShutdownTypes.LowBattery || mShutdownInfo.ShutdownMode == ShutdownTypes.Deactivate)
            {
                isGracefulShutdown = false;
            }
            if (mMediator.HardwareLayer != null)
            {
                lock (mLockObject)
                {
                    // Set before the hardware call so a cancel request queued on the lock sees the
                    // handler as cancellable once the call returns.
                    mIsCancellable = true;
                    // The third argument flags an emergency-battery shutdown. The hardware layer
                    // calls OnHardwareLayerReadyForShutdown when it is ready.
                    mMediator.HardwareLayer.Shutdown(isPowerShutoffTime, isGracefulShutdown, mShutdownInfo.ShutdownMode == ShutdownTypes.EmergencyBattery, mShutdownInfo.DoNotWaitForLogout, OnHardwareLayerReadyForShutdown);
                    return;
                }
            }
            Log.Write("null HardwareLayer, proceeding to shutdown");
            // Without hardware there is nothing to wait for or cancel, so the callback runs at
            // once on this thread with a false result.
            OnHardwareLayerReadyForShutdown(false);
        }

        /// <summary>
        /// Returns true only if three things hold: the override policy accepts the new request, the
        /// hardware shutdown is still pending, and the hardware layer reports a successful cancel.
        /// Once the callback has cleared the flag, it always returns false.
        /// </summary>
        public bool CancelShutdown(ShutdownRequestInfo overrideInfo)
        {
            if (OverrideRequestShouldCancelActiveRequest(overrideInfo))
            {
                lock (mLockObject)
                {
                    if (mIsCancellable)
                    {
                        // mIsCancellable is only ever set in the branch where HardwareLayer is
                        // non-null.
                        return mMediator.HardwareLayer.CancelShutdown();
                    }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Default policy: Sleep overrides only a pending LowBattery, and EmergencyBattery
        /// overrides any pending mode except another EmergencyBattery. For example, a Sleep request
        /// during a Normal shutdown is rejected and logged as "does not override".
        /// </summary>
        protected virtual bool OverrideRequestShouldCancelActiveRequest(ShutdownRequestInfo overrideInfo)
        {
            bool isOverride = false;
            if (overrideInfo.ShutdownMode == ShutdownTypes.Sleep)
            {
                if (mShutdownInfo.ShutdownMode == ShutdownTypes.LowBattery)
                {
                    isOverride = true;
                }
            }
            else if (overrideInfo.ShutdownMode == ShutdownTypes.EmergencyBattery && mShutdownInfo.ShutdownMode != ShutdownTypes.EmergencyBattery)
            {
                isOverride = true;
            }
            Log.Write($"{overrideInfo.ShutdownMode} request {(isOverride ? "overrides" : "does not override")} existing {mShutdownInfo.ShutdownMode} request");
            return isOverride;
        }

        protected abstract void ClearServiceConnectionValues();

        /// <summary>
        /// Runs once the hardware is ready, or directly from Shutdown. From here the shutdown can
        /// no longer be cancelled.
        /// </summary>
        private void OnHardwareLayerReadyForShutdown(bool result)
        {
            lock (mLockObject)
            {
                mIsCancellable = false;
            }
            Log.Write($"Hardware result: {result}");
            try
            {
                var logEvent = default(ToolControlSystem.Wcf.WcfEventLog);
                // Maps the mode to an event log entry. Custom writes no entry, and an unlisted
                // mode throws into the catch below, so logging failures never stop the shutdown.
                switch (mShutdownInfo.ShutdownMode)
                {
                    case ShutdownTypes.EmergencyBattery:
                        {
                            logEvent = PowerLogBuilder.FailedEmergencyBattery(mMediator.EventInfo, mEmployeeId);
                            break;
                        }
                    case ShutdownTypes.LowBattery:
                        {
                            logEvent = PowerLogBuilder.CompletedLowBattery(mMediator.EventInfo, mEmployeeId);
                            break;
                        }
                    case ShutdownTypes.Restart:
                        {
                            logEvent = PowerLogBuilder.CompletedWindowsSession(mMediator.EventInfo, mEmployeeId);
                            break;
                        }
                    case ShutdownTypes.Normal:
                    case ShutdownTypes.Power:
                    case ShutdownTypes.Reinitialize:
                    case ShutdownTypes.Update:
                    case ShutdownTypes.Deactivate:
                        {
                            logEvent = PowerLogBuilder.Completed(mMediator.EventInfo, mEmployeeId);
                            break;
                        }
                    case ShutdownTypes.Custom:
                        {
                            logEvent = null;
                            break;
                        }
                    default:
                        {
                            throw new NotImplementedException($"Shutdown type {mShutdownInfo.ShutdownMode} not implemented");
                        }
                }
                if (logEvent != null)
                {
                    mMediator.SaveEventLogToDatabase(logEvent);
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "Could not create shutdown event");
                Log.Write(e);
            }
            // A failure while clearing connection values is logged but does not stop the
            // deactivation. The thread then sleeps three seconds while the overlay is up.
            if (mShutdownInfo.ShutdownMode == ShutdownTypes.Deactivate)
            {
                Log.Write("Clearing service connection information due to requested deactivation.");
                try
                {
                    ClearServiceConnectionValues();
                }
                catch (Exception e2)
                {
                    Log.Write(e2);
                }
                new MessageOverlayVM(GUIStrings.SystemDeactivatedWarning + " " + GUIStrings.SystemRestartWarning, mMediator).Launch();
                Thread.Sleep(3000);
            }
            if (mShutdownInfo.ShutdownMode == ShutdownTypes.Update)
            {
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Computer_software_update_countdown_emphasized_LC));
                new MessageOverlayVM(GUIStrings.SoftwareUpdateWarning + " " + GUIStrings.SystemRestartWarning, mMediator).Launch();
                Thread.Sleep(3000);
            }
            // Both battery modes play the battery warning sound and show the shutdown overlay
            // before continuing.
            if (mShutdownInfo.ShutdownMode == ShutdownTypes.LowBattery || mShutdownInfo.ShutdownMode == ShutdownTypes.EmergencyBattery)
            {
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Emergency_Battery_Power_warning_LC));
                new MessageOverlayVM(GUIStrings.SystemShutdownWarning ?? "", mMediator).Launch();
                Thread.Sleep(3000);
            }
            // The mediator is shut down before any OS command or updater runs.
            mMediator.Shutdown();
            ExecuteShutdownAction();
        }

        private void ExecuteShutdownAction()
        {
            // && binds tighter than ||, so the action is skipped when (simulator and not Update)
            // or a debugger is attached, unless the mode is Custom. For example, a simulator
            // running Update still launches the updater, and Custom always runs its callback.
            if ((mIsSimulator && mShutdownInfo.ShutdownMode != ShutdownTypes.Update || Debugger.IsAttached) && mShutdownInfo.ShutdownMode != ShutdownTypes.Custom)
            {
                Log.Write(Log.Type.WARNING, $"Not executing shutdown action for {mShutdownInfo.ShutdownMode} since debugger is attached or simulator is running");
            }
            else
            {
                try
                {
                    switch (mShutdownInfo.ShutdownMode)
                    {
                        case ShutdownTypes.Normal:
                        case ShutdownTypes.LowBattery:
                        case ShutdownTypes.EmergencyBattery:
                            // /s /t 0 powers the machine off immediately; /r /t 0 used below
                            // restarts it immediately.
                            Process.Start("C:\\Windows\\system32\\shutdown", "/s /t 0");
                            break;
                        case ShutdownTypes.Update:
                            Log.Write("Updating software to " + mShutdownInfo.SoftwareUpdateVersion);
                            // The updater is told to control the OS only when the gui type does so
                            // and the hardware is not simulated.
                            SoftwareUpdater.Launch(mGuiType, mGuiType.DoesGuiTypeSoftwareControlOS() && !mIsSimulator);
                            break;
                        case ShutdownTypes.Restart:
                        case ShutdownTypes.Deactivate:
                            // Restart and Deactivate reboot only when this gui type controls the
                            // OS; otherwise only the application exits.
                            if (mGuiType.DoesGuiTypeSoftwareControlOS())
                            {
                                Process.Start("C:\\Windows\\system32\\shutdown", "/r /t 0");
                            }
                            break;
                        case ShutdownTypes.Custom:
                            // Custom runs the requester's callback on a background task and
                            // returns without calling ThreadHelper.ShutdownApplication.
                            ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => { mShutdownInfo.ShutdownCompleteCallback?.Invoke(); });
                            return;
                        case ShutdownTypes.Power:
                            Process.Start("C:\\Windows\\system32\\shutdown", "/r /t 0");
                            break;
                        case ShutdownTypes.Reinitialize:
                            // Reinitialize runs no OS command; the application still exits below.
                            break;
                        default:
                            throw new NotImplementedException($"Shutdown mode {mShutdownInfo.ShutdownMode} not implemented");
                    }
                }
                catch (Exception e)
                {
                    // Errors from the action are logged and flushed, and the application is still
                    // shut down afterwards.
                    Log.Write(e);
                    Log.Flush();
                }
            }
            ThreadHelper.ShutdownApplication();
        }
    }
}
