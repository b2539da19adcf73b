using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Timers;
using MigrationLegacy;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlOperations;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware
{
   public class BatteryStatusMonitor : NotifyPropertyChangedBase, IDisposable
   {
      private enum BatteryStatusStates
      {
         Ok,
         Low,
         Critical,
      }

      private enum ExternalBatteryLevels
      {
         Warning = 2100,
         CriticalWarning = 1500,
         Shutdown = 1200,
         CriticalShutdown = 800,
      }

      private enum UPSBatteryPercentageLevels
      {
         StatusLow = 75,
         StatusCritical = 50,
         Shutdown = 40,
         CriticalShutdown = 25,
      }

      #region Constants
      private const int STATUS_LOG_TIMEOUT_MSEC = 900 *1000;  // Log at least every 15 minutes
      private OneShotTimer mLogTimer;

      /// <summary>
      /// Minimum interval for the power check timer (when device becomes disconnected from AC)
      /// </summary>
      private const int POWER_CHECK_TIMEOUT_MINIMUM_SEC = 30;
      private OneShotTimer mPowerCheckTimer;
      #endregion

      #region Status and notification variables
      private readonly IDeviceInfo mInfo;

      /// <summary>
      /// Matches the latest system shutdown request for our current shutdown state for low battery
      /// This is set to false if the current status is that AC is connected
      /// </summary>
      private bool mLowBatteryShutdownPending = false;

      /// <summary>
      /// When loss of AC power is detected look for the shutdown grace period before publishing a shutdown event
      /// </summary>
      private volatile bool mShutdownGracePending = false;

      /// <summary>
      /// When loss of AC power is detected wait for a grace period before publishing a shutdown event
      /// </summary>
      private volatile bool mShutdownGraceExpired = false;

      /// <summary>
      /// The current known battery status (based on DB) which will be transitioned on battery status changes
      /// </summary>
      private BatteryStatusStates mCurrentBatteryStatusState;

      /// <summary>
      /// Used to publish battery status changes (if not null)
      /// </summary>
      private IMainHwInterface mHwInterface;
      #endregion

      #region Properties and GUI bindings
      public System.Windows.Input.ICommand SetBatteryEjectModeCommand { get; }
      public System.Windows.Input.ICommand LaunchDetailsScreenCommand { get; }

      private void UpdateBatteryCollection()
      {
         // The same amount is present, just modify the range items...
         if (BatteryCollection?.Count == Status?.BatteryStatuses?.Length)
         {
            BatteryCollection.ModifyCollection(list =>
            {
               for (int idx = 0; idx < Status.BatteryStatuses.Length; idx++)
               {
                  var oldBattery = list[idx];
                  list[idx] = Status.BatteryStatuses[idx];
                  BatteryCollection.RefreshSingleItem(idx, oldBattery, Status.BatteryStatuses[idx]);
               }
            });
         }
         // The incoming count of batteries either has increased, as we began reporting off battery,
         // which should only happen on Milan++ - Milan only supports a single internal battery simultaneously, or decreased.
         // In this case, just clear all items and add the range of new batteries
         else
         {
            // The selection is saved before the collection is cleared and restored afterwards,
            // because clearing can reset the bound index.
            int oldBatteryIndex = mSelectedBatteryIndex;
            BatteryCollection.ClearAndAddRange(Status.BatteryStatuses.ToList());
            SelectedBatteryIndex = oldBatteryIndex < Status.BatteryStatuses.Length ? oldBatteryIndex : -1;
         }
      }

      /// <summary>
      /// An index of -1 means nothing is selected. Any other index must be within the current
      /// BatteryStatuses array.
      /// </summary>
      public WcfBattery SelectedBattery => mSelectedBatteryIndex == -1 ? null : Status?.BatteryStatuses?[mSelectedBatteryIndex];

      private int mSelectedBatteryIndex;

      public int SelectedBatteryIndex
      {
         get { return mSelectedBatteryIndex; }
         set
         {
            mSelectedBatteryIndex = value;
            OnPropertyChanged(nameof(SelectedBatteryIndex));
            OnPropertyChanged(nameof(SelectedBattery));
         }
      }

      public string EjectModeCommandString
      {
         get
         {
            return mIsEjectMode ? $"{GUIStrings.Cancel}: {GUIStrings.BatteryReplaceMode}" : $"{GUIStrings.Start}: {GUIStrings.BatteryReplaceMode}";
         }
      }

      private bool mIsEjectMode;
      public bool IsEjectMode
      {
         get
         {
            return mIsEjectMode;
         }
         set
         {
            mIsEjectMode = value;
            OnPropertyChanged(nameof(IsEjectMode));
            OnPropertyChanged(nameof(EjectModeCommandString));
         }
      }

      private bool mEjectCommandExecuting = false;
      public bool EjectCommandExecuting
      {
         get
         {
            return mEjectCommandExecuting;
         }
         set
         {
            mEjectCommandExecuting = value;
            OnPropertyChanged(nameof(EjectCommandExecuting));
         }
      }

      private string mSystemInfo;
      public string SystemInfo
      {
         get
         {
            return mSystemInfo;
         }
         set
         {
            mSystemInfo = value;
            OnPropertyChanged(nameof(SystemInfo));
         }
      }

      public ObservableCollectionRange<WcfBattery> BatteryCollection { get; } = new ObservableCollectionRange<WcfBattery>();
      #endregion

      #region Constructor
      public BatteryStatusMonitor(IDeviceInfo info)
      {
         mInfo = info;
         SystemInfo = mInfo.IdAndTimeStamp();

         mCurrentBatteryStatusState = DetermineBatteryStatusStateFromDb();
         Common.Log.Write($"Battery status from db was {mCurrentBatteryStatusState}");
         Common.Log.LogRolloverEvent += OnLogRolloverEvent;

         SetBatteryEjectModeCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.SetBatteryEjectMode, HandlerType.Both)
         {
            CanExecuteDelegate = x => SetBatteryEjectModeCommandCanExecute(),
            ExecuteDelegate = x => SetBatteryEjectModeCommandExecute(),
         };

         LaunchDetailsScreenCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.BatteryDetailsOverlay, HandlerType.Both)
         {
            CanExecuteDelegate = x => true,
            ExecuteDelegate = x =>
            {
               new BatteryDetailsOverlayVM(this, mInfo).Launch();
            }
         };
      }

      private bool SetBatteryEjectModeCommandCanExecute()
      {
         return !EjectCommandExecuting;
      }

      private void SetBatteryEjectModeCommandExecute()
      {
         // The command is disabled until the hardware callback resets this flag, which prevents
         // overlapping eject requests.
         EjectCommandExecuting = true;

         if (mHwInterface != null)
         {
            mHwInterface.SetBatteryEjectMode(!mIsEjectMode, OnHwSetBatteryEjectModeResult);
         }
         else
         {
            // Without a hardware interface, the call reports not-supported through the same result
            // path, so the executing flag is still cleared.
            OnHwSetBatteryEjectModeResult(ConditionCodes.BATTERY_SYSTEM_NOT_SUPPORTED);
         }
      }

      private void OnHwSetBatteryEjectModeResult(ConditionCodes result)
      {
         if (result == ConditionCodes.NO_ERROR)
         {
            // The mode is flipped only when the hardware reports success. On failure the mode
            // stays as it was and an error overlay is shown.
            IsEjectMode = !IsEjectMode;
         }
         else
         {
            new ErrorMessageOverlayVM(new ConditionInfo(result, ConditionLocations.BatteryEjectMode), mInfo).Launch();
         }

         EjectCommandExecuting = false;
         OnPropertyChanged(nameof(SetBatteryEjectModeCommand));
      }
      #endregion

      public void SetHardwareInterface(IMainHwInterface hw)
      {
         mHwInterface = hw;
      }

      private BatteryStatusStates DetermineBatteryStatusStateFromDb()
      {
         var state = BatteryStatusStates.Ok;
         bool hasLowError=false;
         bool hasLowErrorDbState;
         using (var db = DalFactory.GetDbConnection(mInfo.DbConnectionString))
         {
            db.Open();
            var getter = new WcfToolStatusGetter(db);
            // With no ToolId, -1 is used as the filter. Note that line 291 dereferences
            // ToolId.Value, but only when a low battery status was found.
            var currentStatuses = getter.FilterByToolId(mInfo.Device.ToolId ?? -1);
            hasLowErrorDbState = currentStatuses.Any(s => s.StatusID == (int)ToolStatuses.LOW_BATTERY);

            if (currentStatuses.Any(s => s.StatusID == (int)ToolStatuses.CRITICAL_BATTERY))
            {
               state = BatteryStatusStates.Critical;
               if(hasLowErrorDbState)
               {
                  hasLowError = true;
               }
            }
            else if (hasLowErrorDbState)
            {
               state = BatteryStatusStates.Low;
            }
         }

         if(hasLowError)
         {
            // A stored critical state takes priority, so a LOW_BATTERY status that is stored
            // alongside it is removed from the db. This keeps mCurrentBatteryStatusState and the
            // db in agreement before the first transition.
            DeviceStatusHelper.UpdateDeviceStatusState(false, ToolStatuses.LOW_BATTERY, mInfo, mInfo.Device.ToolId.Value, true, true);
         }
         return state;
      }

      private BatteryStatusStates DetermineBatteryStatusStateFromBatteryControlStatus(BatteryControlStatus status)
      {
         if (!status.AC_Present)
         {
            int externalChargeMax = status.ExternalBatteryChargeMax;
            int upsCharge = status.UPS_Battery.ChargePercentage;

            // Critical needs both sources to be low: external maximum below 1500 and UPS below
            // 50%. The Low test looks only at the source that is in use, external batteries when
            // present and the UPS otherwise. While AC is present the result is always Ok.
            if ((externalChargeMax < (int)ExternalBatteryLevels.CriticalWarning && upsCharge < (int)UPSBatteryPercentageLevels.StatusCritical))
            {
               return BatteryStatusStates.Critical;
            }
            else if ((status.HasExternalBatteries && externalChargeMax < (int)ExternalBatteryLevels.Warning) ||
                     (!status.HasExternalBatteries && upsCharge < (int)UPSBatteryPercentageLevels.StatusLow))
            {
               return BatteryStatusStates.Low;
            }
         }

         return BatteryStatusStates.Ok;
      }

      private void OnLogTimerElapsed()
      {
         LogStatus(Status, null);
      }


      public void Dispose()
      {
         Common.Log.LogRolloverEvent -= OnLogRolloverEvent;

         if (mLogTimer != null)
         {
            mLogTimer.Dispose();
            mLogTimer = null;
         }
         if (mPowerCheckTimer != null)
         {
            mPowerCheckTimer.Dispose();
            mPowerCheckTimer = null;
         }
      }

      private void OnLogRolloverEvent()
      {
         // Immediately log the latest status as we will lost the very first entry
         if (Status != null)
         {
            LogStatus(Status, null);
         }
      }

      public BatteryControlStatus Status
      {
         get { return mStatus; }
         set
         {
            mStatus = value;
            OnPropertyChanged(nameof(Status));
            UpdateBatteryCollection();
         }
      }

      private BatteryControlStatus mStatus;

      public void BatteryStatusUpdated(BatteryControlStatus newStatus)
      {
         // The timers are created only on the first status. Before that, LogStatus's
         // null-conditional calls and Dispose's null checks handle the missing timers.
         if (Status == null)
         {
            // If this is the first status, start up the timers
            mLogTimer = new OneShotTimer(OnLogTimerElapsed, STATUS_LOG_TIMEOUT_MSEC);
            mPowerCheckTimer = new OneShotTimer(OnPowerCheckTimerElapsed, POWER_CHECK_TIMEOUT_MINIMUM_SEC*1000);
            mPowerCheckTimer.Start();

            LogStatus(newStatus, "INITIAL BATTERY STATUS");
         }
         else if (Status.HasLoggableChange(newStatus))
         {
            // Only log status when there's a change
            LogStatus(newStatus, "BATTERY STATUS CHANGED");

            // Sound for start/stop of using battery power
            if (newStatus.AC_Present != Status.AC_Present)
            {
               if(newStatus.AC_Present)
               {
                  mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.PowerConnectedToExternal));
               }
               else
               {
                  mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.PowerConnectedToBattery));
               }
            }
         }

         // Update variable after checking the values
         Status = newStatus;

         // Determine current battery status based on parameters
         BatteryStatusStates newBatteryStatusState = DetermineBatteryStatusStateFromBatteryControlStatus(Status);

         // Check for changes to battery state and modify the DB accordingly
         if (newBatteryStatusState != mCurrentBatteryStatusState)
         {
            Common.Log.Write("Updating db battery status");
            // The old state's statuses are replaced with the new state's statuses. Ok maps to
            // null, meaning no battery status at all.
            DeviceStatusHelper.Change(mInfo, mInfo.DeviceLocation.Id, mInfo.Device.ToolId, BatteryStateToToolStatusUpdate(mCurrentBatteryStatusState), BatteryStateToToolStatusUpdate(newBatteryStatusState));
            mCurrentBatteryStatusState = newBatteryStatusState;
         }

         SystemInfo = mInfo.IdAndTimeStamp();
         CheckForShutdownEvent(newStatus);
      }

      private void CheckForShutdownEvent(BatteryControlStatus status)
      {
         if (status.AC_Present)
         {
            CancelPendingShutdowns();
         }
         else
         {
            int maxExternalCharge = status.ExternalBatteryChargeMax;
            // When neither the UPS nor any external battery reports charge, no shutdown is
            // requested or cancelled, and any grace period or pending shutdown stays as it was.
            if (status.UPS_Battery.ChargeLevel > 0 || maxExternalCharge > 0)
            {
               int upsChargePercentage = status.UPS_Battery?.ChargePercentage ?? 0;

               // Under this rule the critical and low shutdowns are skipped: the UPS can clear its
               // charge error by discharging, no external battery holds charge, and the UPS still
               // has at least 25%. For example, a UPS at 30% with an error it can clear and
               // externals at 0 keeps running so it can discharge.
               bool CanAttemptToClearUPSChargeError()
               {
                  return status.UPS_Battery?.CanClearChargeErrorByDischarging == true &&
                    maxExternalCharge == 0 &&
                    upsChargePercentage >= (int)UPSBatteryPercentageLevels.CriticalShutdown;
               }

               // Fire low battery shutdown with prompting whenever the external battery charge or the UPS battery is below its shutdown level
               if ((status.HasExternalBatteries && maxExternalCharge < (int)ExternalBatteryLevels.Shutdown) ||
                   (!status.HasExternalBatteries && upsChargePercentage < (int)UPSBatteryPercentageLevels.Shutdown))
               {
                  // The shutdown grace period has elapsed, shut down immediately for low battery with no prompting
                  if (mShutdownGraceExpired)
                  {
                     // Below the critical shutdown level the shutdown is published on every status
                     // update, with no "only once" guard. Above it, a prompted low battery
                     // shutdown is published only once until it is cancelled.
                     if ((status.HasExternalBatteries && maxExternalCharge < (int)ExternalBatteryLevels.CriticalShutdown) ||
                         (!status.HasExternalBatteries && upsChargePercentage < (int)UPSBatteryPercentageLevels.CriticalShutdown))
                     {
                        // If the UPS is at 25% or needs to clear an error, skip immediate shutdown
                        // Do not skip if a battery is connected (external battery charge must be low because we
                        // just performed a condition based shutdown with prompting)
                        if (CanAttemptToClearUPSChargeError())
                        {
                           Common.Log.Write("Skipping critical shutdown to attempt to clear UPS charge error");
                           return;
                        }

                        mInfo.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.BatteryStatusCriticalShutdown, nameof(BatteryStatusMonitor)));
                     }
                     else // Needs to be a low battery shutdown with prompting for external battery state
                     {
                        // If the UPS is at 25% or needs to clear an error, skip immediate shutdown
                        // Do not skip if a battery is connected (external battery charge must be low because we
                        // just performed a condition based shutdown with prompting)
                        if (CanAttemptToClearUPSChargeError())
                        {
                           Common.Log.Write("Skipping regular shutdown to attempt to clear UPS charge error");
                           return;
                        }

                        // Only shut down once
                        if (!mLowBatteryShutdownPending)
                        {
                           // Shut down after prompting for low battery
                           mLowBatteryShutdownPending = true;
                           mInfo.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.BatteryStatusLowShutdown, nameof(BatteryStatusMonitor)));
                        }
                     }
                  }
                  else
                  {
                     // If the shutdown grace period hasn't started yet, start waiting for AC here
                     if (!mShutdownGracePending)
                     {
                        Common.Log.Write(Common.Log.Type.ERROR, "Pending battery shutdown grace period beginning");
                        // Calling the handler here, before the flag is set, plays the alert and
                        // re-arms the power check timer while mShutdownGracePending is still
                        // false, so this call never marks the grace period as expired. The flag is
                        // set afterwards, so the grace period runs for one full timer interval, at
                        // least 30 seconds when the UPS charge is below 50%.
                        OnPowerCheckTimerElapsed();
                        mShutdownGracePending = true;
                     }
                  }
               }
               else
               {
                  // Cancel queued pending shutdown once a critical battery event has passed,
                  // to ensure that a shut down with prompt doesn't occur after shutting down immediately
                  CancelPendingShutdowns();
               }
            }
         }
      }

      private void CancelPendingShutdowns()
      {
         mShutdownGracePending = false;
         mShutdownGraceExpired = false;
         if (mLowBatteryShutdownPending)
         {
            // Set the cancel tracker to false
            mLowBatteryShutdownPending = false;
            mInfo.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.BatteryCanceled, nameof(BatteryStatusMonitor)));
         }
      }

      private List<ToolStatuses> BatteryStateToToolStatusUpdate(BatteryStatusStates state)
      {
         switch (state)
         {
            case BatteryStatusStates.Critical:
               return new List<ToolStatuses>() { ToolStatuses.CRITICAL_BATTERY };
            case BatteryStatusStates.Low:
               return new List<ToolStatuses>() { ToolStatuses.LOW_BATTERY };
            case BatteryStatusStates.Ok:
               return null;
            default:
               // Any state without a mapping throws, so a new BatteryStatusStates value needs a
               // case added here.
               throw new NotImplementedException(state.ToString());
         }
      }
      #region Logging

      private void LogStatus(BatteryControlStatus statusToLog, string eventDescription)
      {
         // The periodic log timer is restarted after each log, so a status is written at least
         // every 15 minutes even when nothing changes.
         mLogTimer?.Stop();

         Common.Log.Write(statusToLog.LogInfo(eventDescription));

         ReportBatteryErrors(statusToLog.BatteryStatuses);
         var updater = new BatteryStatusDeviceUpdater(statusToLog, mInfo.EventInfo);
         updater.ManageUpdate(new LogInfo(mInfo.DbConnectionString, -1, DateTime.UtcNow), mInfo.EventManager, true);
         mLogTimer?.Start();
      }

      private List<(string SerialNumber, int Slot)> mReportedBatteryChargeErrors;
      private List<(string SerialNumber, int Slot)> mReportedBatteryFailedErrors;

      private void ReportBatteryErrors(WcfBattery[] batteries)
      {
         var chargeErrors = batteries
            .Where(b => b.HasChargeError)
            .Select(b => (SerialNumber: b.SerialNumber, Slot: b.UpsSlot ? 0 : b.Slot))
            .ToList();
         // Only errors that were not in the previous report are logged, matched by serial number
         // and slot, with UPS slot batteries counted as slot 0. An error that clears and later
         // comes back is logged again.
         var logEvents = chargeErrors
            .Where(b => mReportedBatteryChargeErrors?.Any(rbe => b.SerialNumber == rbe.SerialNumber &&
                                                                b.Slot == rbe.Slot) != true)
            .Select(b => BatteryLogBuilder.BatteryChargeError(null, b.SerialNumber, b.Slot, mInfo.EventInfo))
            .ToList();

         var safetyErrors = batteries
            .Where(b => b.HasSafetyError)
            .Select(b => (SerialNumber: b.SerialNumber, Slot: b.UpsSlot ? 0 : b.Slot))
            .ToList();
         logEvents.AddRange(safetyErrors
            .Where(b => mReportedBatteryFailedErrors?.Any(rbe => b.SerialNumber == rbe.SerialNumber &&
               b.Slot == rbe.Slot) != true)
            .Select(b => BatteryLogBuilder.BatteryFailedError(null, b.SerialNumber, b.Slot, mInfo.EventInfo)));

         if (logEvents.Count > 0)
         {
            mInfo.SaveEventLogsToDatabase(logEvents);
         }

         // The reported lists are replaced, not appended to, so they always reflect only the
         // latest battery set.
         mReportedBatteryChargeErrors = chargeErrors;
         mReportedBatteryFailedErrors = safetyErrors;
      }
      #endregion

      #region System Status

      private void OnPowerCheckTimerElapsed()
      {
         mPowerCheckTimer?.Stop();

         // If the shutdown grace timer has elapsed, set this flag and call the battery status immediate action which will only check for the specific circumstances
         if (mShutdownGracePending)
         {
            mShutdownGraceExpired = true;
            Common.Log.Write(Common.Log.Type.ERROR, "Pending battery shutdown grace period expired");
            // CheckForShutdownEvent runs again with mShutdownGraceExpired now true, so a shutdown
            // can be requested right away instead of waiting for the next status update. Status
            // must be non-null here, because the grace flag is only set after a status has been
            // received.
            CheckForShutdownEvent(Status);
         }

         // On AC power, or with Config None, the check repeats every 30 seconds without any alert.
         int nextInterval = POWER_CHECK_TIMEOUT_MINIMUM_SEC;
         if (Status != null && !Status.AC_Present)
         {
            if (Status.Config == BatteryControlConfig.UPS)
            {
               mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BatteryRunningOnlyUPSBackup));

               int soc = Status.UPS_Battery.ChargePercentage;

               // Adjust checks for higher battery charge
               // (being on a PowerOutage deserves a quicker response than on a low battery)
               if (soc < 50)
               {
                  nextInterval = POWER_CHECK_TIMEOUT_MINIMUM_SEC;
               }
               else if (soc < 60)
               {
                  nextInterval = 60;
               }
               else if (soc < 70)
               {
                  nextInterval = 120;
               }
               else
               {
                  nextInterval = 180;
               }
            }
            else if (Status.Config != BatteryControlConfig.None)
            {
               // We don't fire the alarm less than 35 minutes run time (if only one battery)
               // Internally, batteryMax = 2100 corresponds to 35 minutes (using actual battery count).
               // If there are two charged batteries, batteryMax = 2100 corresponds to 70 minutes
               int minTimeMax = Status.ExternalBatteryChargeMax;

               // Shorten time between checks once we're < 35 minutes
               if (minTimeMax < (int)ExternalBatteryLevels.Warning)
               {
                  mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BatteryRunningOnBattery));
                  if (minTimeMax < (int)ExternalBatteryLevels.CriticalWarning)
                  {
                     nextInterval = 60;
                  }
                  else
                  {
                     nextInterval = 120;
                  }
               }
            }
         }

         // This should automatically trigger a shutdown if the critical charge is reached when not on external power
         mPowerCheckTimer?.Start(nextInterval * 1000);
      }
      #endregion
   }
}
