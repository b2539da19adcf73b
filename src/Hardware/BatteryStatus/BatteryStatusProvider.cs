using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Timers;
using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.BatteryStatus
{
  /// <summary>
  /// Handles battery board health responses, refreshes per-slot SMBus registers on the local board,
  /// and drives battery eject mode from user requests and charge error detection.
  /// </summary>
  public class BatteryStatusProvider : IBatteryStatusProvider, IHardwareMessageHandler
  {
    private readonly IHardwareCommandExecuter mCommandExecutor;
    private readonly object RefreshBatteryStatusRegistersLock = new object();
    private readonly BatteryControlStatus mBatteryStatusTracker;
    private bool mBatteryEjectModeRequestedByUser;
    private bool RefreshBatteryStatusRegistersActive;
    private OneShotTimer mRefreshBatteryStatusTimer;
    /// <summary>
    /// When true, the charge error handler system has disabled the
    /// charger and the battery system should exit battery eject
    /// mode if possible
    /// </summary>
    private bool mBatteryEjectModeForcedByChargeError;

    public event Action<BatteryControlStatus> BatteryStatusUpdated;
    public bool SupportsBatterySystemReset { get; }

    public BatteryStatusProvider(IHardwareCommandExecuter commandExecutor, ToolControlSystem.Enums.BatteryControlConfig batteryConfig, bool supportsReset)
    {
      SupportsBatterySystemReset = supportsReset;
      mCommandExecutor = commandExecutor;
      mBatteryStatusTracker = new BatteryControlStatus(batteryConfig);
    }

    /// <summary>
    /// Returns true only for GetBatteryControlStatusRsp so other handlers get every other command.
    /// </summary>
    public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
    {        
      if (command == HardwareCommands.GetBatteryControlStatusRsp)
      {
        ProcessBatteryControlStatusResponse(payload);
      }
      else
      {               
        return false;
      }

      return true;
    }    

    /// <summary>
    /// The user flag is set before the send so UpdateBatteryEjectModeOnHardware sees the new
    /// request; on failure it is flipped back so the flag tracks the hardware.
    /// </summary>
    public void SetBatteryEjectMode(bool isEjectMode, Action<CommandResults> resultCallback)
    {
      mBatteryEjectModeRequestedByUser = isEjectMode;
      UpdateBatteryEjectModeOnHardware(isEjectMode, (result) => 
      {
        if (result != CommandResults.Success)
        {
          mBatteryEjectModeRequestedByUser = !mBatteryEjectModeRequestedByUser;          
        }            
        resultCallback?.Invoke(result);
      });              
    }

    private void UpdateBatteryEjectModeOnHardware(bool isEjectMode, Action<CommandResults> resultCallback)
    {            
      // A cancel (false) is dropped while the user or the charge error handler still wants eject
      // mode; the callback is then never invoked, so callers must not wait on it.
      if (mBatteryEjectModeRequestedByUser && !isEjectMode)
      {
        Log.Write("Battery eject cancel overridden by user eject request");
        return;
      }  
      
      if (mBatteryEjectModeForcedByChargeError && !isEjectMode)
      {
        Log.Write("Battery eject cancel overridden by charge error handler");
        return;
      }

      mCommandExecutor.SendCommandToDevice(new SetBatteryEjectModeCommand(isEjectMode, resultCallback));
    }

    public void ProcessBatteryControlStatusResponse(byte[] payload)
    {
      // Register refresh and validation run only when the health payload updated the tracker.
      if (mBatteryStatusTracker.ExtractFromHealthPayload(payload))
      {
        // Battery state has been updated with basic health info.
        // Now go acquire detailed battery status. 
        this.RefreshBatteryStatusRegisters(() =>
        {
          // A copy is validated and published so listeners never see the tracker change under
          // them.
          BatteryControlStatus updatedStatus = new BatteryControlStatus(mBatteryStatusTracker);

          string validationLog;
          List<ToolControlSystem.ValidationError> validationErrors = updatedStatus.Validate(out validationLog);
          if (validationErrors.Count == 0)
          {
            // Status is valid. Pass it on.
            BatteryStatusUpdated?.Invoke(updatedStatus);
            // Runs only after a valid status, so a serial number conflict never triggers an
            // automatic eject mode change.
            ChargeErrorHandler();
            return;
          }

          Log.Write(Log.Type.Error, validationLog);
        });
      }
    }

    /// <summary>
    /// Iterates through the batteries marked for status update and requests the detailed
    /// registers from each one, then invokes the finished callback.
    /// </summary>
    /// <param name="onFinishedCallback"></param>
    private void RefreshBatteryStatusRegisters(Action onFinishedCallback)
    {            
      // Only the local board needs register polling; the callback still runs so validation and
      // publishing happen either way.
      if (!(mCommandExecutor is BatteryControlHW))
      {
        // This functionality only applies to the local battery board.  
        // When running remote, the battery board will perform this 
        // function itself and reports its status with each health check
        // response.        
        onFinishedCallback?.Invoke();
        return;
      }

      lock (RefreshBatteryStatusRegistersLock)
      {
        // A second request does not start a parallel walk; its callback runs on a background task
        // because invoking it here, inside the lock, could re-enter this method.
        if (RefreshBatteryStatusRegistersActive)
        {
          // There is already an update in progress.  If a battery has been
          // removed previously and triggered the request, the old request
          // will finish out and cause the removed battery status to update,
          // invalidating our user's work.  This is done asyncronously so the
          // caller will not experience a deadlock.
          Log.Write("Ignoring refresh request while previous request is active");
          ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(onFinishedCallback);          
          return;
        }
        RefreshBatteryStatusRegistersActive = true;        
      }

      // Batteries are marked for update at most once per timer period; requests inside the 5
      // minutes only read batteries still pending.
      if (mRefreshBatteryStatusTimer == null)
      {
        // Mark every battery for a status update and start a timer, so the
        // batteries are only marked again once the timer has expired.
        mBatteryStatusTracker.BatteryStatuses.ToList().ForEach(bat => { bat.PendStatusUpdates(); });

        // The timer clears its own field so the next request after expiry marks all batteries
        // again.
        mRefreshBatteryStatusTimer = new OneShotTimer(() =>
        { 
          // Dispose this, so it can create another one the next time its needed.
          mRefreshBatteryStatusTimer.Dispose();
          mRefreshBatteryStatusTimer = null;
        }, 5 * (60 * 1000)/* 5 minutes should be enough for 8 battery slots */); 
        mRefreshBatteryStatusTimer.Start();
      }

      // Snapshot of pending batteries; batteries marked later wait for the next request.
      Queue<WcfBattery> batteriesNeedingRefresh =
        new Queue<WcfBattery>(mBatteryStatusTracker.BatteryStatuses.Where(b => b.IsStatusUpdatePending()).ToList());

      // Walks batteries one at a time; each register read chains the next, so only one SMBus
      // request is outstanding.
      void refreshNextBattery()
      {      
        if (batteriesNeedingRefresh.Count == 0)
        {
          // Cleared before the callback so a refresh requested by the callback is not ignored.
          RefreshBatteryStatusRegistersActive = false;
          onFinishedCallback?.Invoke();
          return;
        }

        WcfBattery nextBattery = batteriesNeedingRefresh.Dequeue();
        
        // UPS slots and slots outside 1-6 stay on Reserved.
        GetSmbRegister.ChargeCircuit chargeCircuit = GetSmbRegister.ChargeCircuit.Reserved; // UPS slot, for instance...
        if (!nextBattery.UpsSlot)
        {
          switch (nextBattery.Slot)
          {
            case 1:
            case 2:
              chargeCircuit = GetSmbRegister.ChargeCircuit.ChargerCircuit1;
              break;
            case 3:
            case 4:
              chargeCircuit = GetSmbRegister.ChargeCircuit.ChargerCircuit2;
              break;
            case 5:
            case 6:
              chargeCircuit = GetSmbRegister.ChargeCircuit.ChargerCircuit3;
              break;
          }
        }

        // Odd slots are BatteryA and even slots BatteryB on their shared circuit, e.g. slot 3
        // gives ChargerCircuit2/BatteryA and slot 4 ChargerCircuit2/BatteryB.
        GetSmbRegister.SmbTargetDevices batterySlot = 1 == nextBattery.Slot % 2 ? GetSmbRegister.SmbTargetDevices.BatteryA : GetSmbRegister.SmbTargetDevices.BatteryB;        

        // First on the list gets kicked first...
        Queue<(int powerOrPredicted, Action<int> setter)> statusesToGet = new Queue<(int, Action<int>)>(new List<(int, Action<int>)>()
        {
          (0x51, (value_ =>
          {
        nextBattery.SafetyStatus = value_;
          })),
          (0x55, (value_ =>
          {
        nextBattery.ChargingStatus = value_;
          })),
        });

        void getNextStatus()
        {
          if (statusesToGet.Count == 0)
          {
            // All registers of this battery have been read, go on with the next battery.
            refreshNextBattery();
            return;
          }
          // A failed or thrown read leaves the old value and moves on, so one bad register never
          // stalls the walk.
          (int command, Action<int> setter) = statusesToGet.Dequeue();
          ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => 
          {         
            try
            {
              // This is really a hack - but the battery board gets tied up trying to talk to the battery...
              // Time to burn now so it can recover - not all slots are being serviced every 2 seconds-ish..
              System.Threading.Thread.Sleep(100);
              mCommandExecutor.SendCommandToDevice(new GetSmbRegisterCommand(mCommandExecutor is BatteryControlHW, chargeCircuit, batterySlot, command, (CommandResults result, int value, Action<CommandResults> a) =>
              {
                if (result == CommandResults.Success)
                {
                  setter(value);
                }
                getNextStatus();
              }));
            }
            catch (Exception exc)
            {
              Log.Write($"{nextBattery.Slot}: {exc}");
              getNextStatus();
            }
          });
        }

        getNextStatus();        
      }

      // Starts on a background task so the caller returns before any register is read.
      ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(refreshNextBattery);      
    }

    public bool ReportErrorStateHandler(ToolControlHardware.Communication.Commands.ReportErrorStateErrors error)
    {
      // BatteryStatusProvider does not handle any error messages.
      return false;
    }

    private void ChargeErrorHandler()
    {
      // A single battery can lock up the charger if the battery has an internal error.
      // This is a hardware glitch and the battery board has decided that the battery should
      // be ejected.  There is no status LE or warning that this has happened, but the battery
      // board sets a flag in the battery slot to indicate this.

      // If a battery reporting this state is detected, switch into battery eject mode automatically.
      if (mBatteryStatusTracker.BatteryStatuses.Any(b => !b.UpsSlot && b.CanClearChargeErrorByDischarging))
      {
        mBatteryEjectModeForcedByChargeError = true;

        // Only switch automatically when external AC power is absent
        // and a charger has been disabled.
        if (mBatteryStatusTracker?.AC_Present == false)
        {
          if (mBatteryStatusTracker.ChargerDisabled.Any(c => c))
          {
            Log.Write("Automatically switching to battery eject mode to recover from charge error");

            ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => 
            {
              this.UpdateBatteryEjectModeOnHardware(true, null);
            });
          }              
        }
      }
      // Clear automatic battery eject mode flag if no batteries are reporting a charge error.
      else if(mBatteryEjectModeForcedByChargeError)
      {
        // Cleared before the cancel is sent, otherwise UpdateBatteryEjectModeOnHardware would drop
        // it; a pending user eject request still blocks it.
        mBatteryEjectModeForcedByChargeError = false;

        Log.Write("Automatically releasing battery eject mode after charge error recovery");

        ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => 
        {
          this.UpdateBatteryEjectModeOnHardware(false, null);
        });        
      }
    }
  }
}
