/*
 * Runs a lock-board diagnostics overlay: the user nudges lock and unlock delay values, saves them
 * to the database and pushes them to the lock hardware, sends lock or unlock requests, and can
 * hear the current lock state every few seconds. All hardware traffic is one chain, in which
 * DetermineNextCommand sends a single command and each response handler calls DetermineNextCommand
 * again. When nothing is pending, the chain keeps polling the lock state. User actions never send
 * anything directly; they only set the pending fields, which the chain picks up on its next pass
 * in a fixed priority order. The constructor switches the device to Diagnostics mode and starts
 * the chain, and OnFinished switches it back to Normal.
 */
using System;
using System.Data.Common;
using System.Windows;
using System.Windows.Input;
using Common;
using Common.Timers;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using static ToolControlDevice.Events;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using static ToolControlGUI.ThreadHelper;

namespace ToolControlDevice.Hardware.Toolbox.LockDiagnostics
{
    public class LockDiagnosticsVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>
        /// Step applied by each increase and decrease command. The can-execute checks test the
        /// value after this step, so a delay of 500 cannot be decreased, because 0 is below the
        /// minimum of 100.
        /// </summary>
        private const int DELAY_TIME_CHANGE_INCREMENT = 500;
        private const int AUDIO_INTERVAL_MILLISECONDS = 2000;

        private PeriodicTimer mAudioRefreshTimer;
        
        /// <summary>
        /// Recorded when a set-mode command is queued, so that its response is reported against the
        /// Unlock or the Lock location.
        /// </summary>
        private bool mLastCommandWasUnlock;

        private int mLockDelayTime;
        private int mUnlockDelayTime;
        /// <summary>
        /// Set when the user edits a delay that is not yet in the database. It enables Save and
        /// Clear and triggers the unsaved-changes dialog on cancel.
        /// </summary>
        private bool mIsChanged;
        /// <summary>
        /// Set when the on-screen delays may differ from what the hardware last accepted. It is
        /// cleared only by a successful SetLockDelay response, and while it is true any queued lock
        /// or unlock request waits.
        /// </summary>
        private bool mUnsentChanges;
        /// <summary>
        /// True from the moment a lock or unlock request is queued until its response arrives;
        /// while it is true both request commands are disabled.
        /// </summary>
        private bool mLockStateCommandInProcess;
        private bool mLockStateIsLocked;

        private string mStatus;
        private ConditionInfo mStatusInfo;
        private bool mIsStatusError;

        private bool mAudioFeedbackIsEnabled;

        private readonly IHardwareCommandExecuter mLockInterface;
        private readonly ToolboxHardware mBoxHardware;
        private readonly Action<object> mCallback;


        /// <summary>
        /// A lock or unlock command waiting for DetermineNextCommand to send it. Holding one
        /// pending request at a time works because the request commands are disabled until its
        /// response.
        /// </summary>
        private IHardwareCommandProvider mPendingSetStateCommand;
        /// <summary>
        /// Set by Save, so the next pass sends the delay values to the hardware ahead of any
        /// pending lock or unlock request.
        /// </summary>
        private bool mIsPendingSendDelayCommand;
        /// <summary>
        /// The close is deferred to DetermineNextCommand, so the window closes only after the
        /// response to the command in flight has arrived.
        /// </summary>
        private bool mIsPendingClose;
        /// <summary>
        /// UpdateStatus and CreateFailure read this command's Response to log and classify the
        /// result.
        /// </summary>
        private IHardwareCommandProvider mLastCommandSent;

        public ICommand LockDelayIncreaseCommand { get; }
        public ICommand LockDelayDecreaseCommand { get; }
        public ICommand UnlockDelayIncreaseCommand { get; }
        public ICommand UnlockDelayDecreaseCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand SendUnlockRequestCommand { get; }
        public ICommand SendLockRequestCommand { get; }
        public ICommand ToggleAudioFeedbackCommand { get; }

        public int LockDelayTime
        {
            get => mLockDelayTime;
            set
            {
                mLockDelayTime = value;
                OnPropertyChanged(nameof(LockDelayTime));
            }
        }
        public int UnlockDelayTime
        {
            get => mUnlockDelayTime;
            set
            {
                mUnlockDelayTime = value;
                OnPropertyChanged(nameof(UnlockDelayTime));
            }
        }
        public override bool IsChanged
        {
            get => mIsChanged;
            set
            {
                if (mIsChanged == value)
                {
                    return;
                }

                mIsChanged = value;
                OnPropertyChanged(nameof(IsChanged));
            }
        }
        public bool UnsentChanges
        {
            get => mUnsentChanges;
            set
            {
                mUnsentChanges = value;
                OnPropertyChanged(nameof(UnsentChanges));
            }
        }
        /// <summary>
        /// Refreshing can-execute here makes the lock and unlock buttons disable and re-enable as
        /// requests start and finish.
        /// </summary>
        public bool LockStateCommandInProcess
        {
            get => mLockStateCommandInProcess;
            set
            {
                mLockStateCommandInProcess = value;
                OnPropertyChanged(nameof(LockStateCommandInProcess));
                RefreshCommandCanExecute();
            }
        }
        public bool LockStateIsLocked
        {
            get => mLockStateIsLocked;
            set
            {
                mLockStateIsLocked = value;
                OnPropertyChanged(nameof(LockStateIsLocked));
            }
        }
        public string Status
        {
            get => mStatus;
            set
            {
                mStatus = value;
                OnPropertyChanged(nameof(Status));
            }
        }
        public ConditionInfo StatusInfo
        {
            get => mStatusInfo;
            set
            {
                mStatusInfo = value;
                OnPropertyChanged(nameof(StatusInfo));
                OnPropertyChanged(nameof(StatusDevInfo));
            }
        }
        public string StatusDevInfo => mStatusInfo?.DevInfo();
        public bool IsStatusError
        {
            get => mIsStatusError;
            set
            {
                mIsStatusError = value;
                OnPropertyChanged(nameof(IsStatusError));
            }
        }

        /// <summary>
        /// The setter both starts and stops the audio timer, and each tick checks the flag again.
        /// </summary>
        public bool AudioFeedbackIsEnabled
        {
            get => mAudioFeedbackIsEnabled;
            set
            {
                mAudioFeedbackIsEnabled = value;
                OnPropertyChanged(nameof(AudioFeedbackIsEnabled));

                if (value)
                {
                    mAudioRefreshTimer.Start();
                }
                else
                {
                    mAudioRefreshTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Each delay can-execute check also requires a lock interface, because without one no
        /// values could ever reach the hardware.
        /// </summary>
        private bool LockDelayIncreaseCommandCanExecute()
        {
            return DelayIsValid(LockDelayTime + DELAY_TIME_CHANGE_INCREMENT) && mLockInterface != null;
        }
        
        /// <summary>
        /// An edit marks the value both unsaved and unsent.
        /// </summary>
        private void LockDelayIncreaseCommandExecute()
        {
            LockDelayTime += DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        private bool UnlockDelayIncreaseCommandCanExecute()
        {
            return DelayIsValid(UnlockDelayTime + DELAY_TIME_CHANGE_INCREMENT) && mLockInterface != null;
        }

        /// <summary>
        /// The valid range is 100 to 32767 inclusive, and the upper bound equals Int16.MaxValue.
        /// For example, 32500 + 500 = 33000 exceeds the bound, so increasing from 32500 is
        /// disabled.
        /// </summary>
        private bool DelayIsValid(int delay)
        {
            return delay <= 32767 && delay >= 100;
        }

        private void UnlockDelayIncreaseCommandExecute()
        {
            UnlockDelayTime += DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        private bool LockDelayDecreaseCommandCanExecute()
        {
            return DelayIsValid(LockDelayTime - DELAY_TIME_CHANGE_INCREMENT) && mLockInterface != null;
        }
        
        private void LockDelayDecreaseCommandExecute()
        {
            LockDelayTime -= DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        private bool UnlockDelayDecreaseCommandCanExecute()
        {
            return DelayIsValid(UnlockDelayTime - DELAY_TIME_CHANGE_INCREMENT) && mLockInterface != null;
        }

        private void UnlockDelayDecreaseCommandExecute()
        {
            UnlockDelayTime -= DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        private bool SaveCommandCanExecute()
        {
            return IsChanged && mLockInterface != null;
        }

        /// <summary>
        /// The database write comes first, and the hardware send only happens on a later
        /// DetermineNextCommand pass. If the write throws, IsChanged stays true and no send is
        /// queued, so the user can retry.
        /// </summary>
        private void SaveCommandExecute()
        {
            try
            {
                SaveDelayTimes();

                mIsPendingSendDelayCommand = true;

                IsChanged = false;
                // Save no longer applies once IsChanged is false, so the button states must be
                // re-evaluated.
                RefreshCommandCanExecute();
            }
            catch (Exception e)
            {
                Log.Write(e);
                StatusInfo = new ConditionInfo(ConditionCodes.DatabaseWriteFailed, ConditionLocations.LockStatus);
                IsStatusError = true;
            }
        }

        private bool ClearCommandCanExecute()
        {
            return IsChanged && mLockInterface != null;
        }

        /// <summary>
        /// Reverts to the last saved values held in DeviceParameters. UnsentChanges is set because
        /// the hardware may still hold the discarded values; they are re-sent before the next lock
        /// or unlock request.
        /// </summary>
        private void ClearCommandExecute()
        {
            ReloadDelayTimes();
            UnsentChanges = true;
            IsChanged = false;
        }

        private bool SendUnlockRequestCommandCanExecute()
        {
            return !LockStateCommandInProcess && mLockInterface != null;
        }

        private void SendUnlockRequestCommandExecute()
        {
            QueueSystemModeToHardware(true);
        }

        private bool SendLockRequestCommandCanExecute()
        {
            return !LockStateCommandInProcess && mLockInterface != null;
        }

        private void SendLockRequestCommandExecute()
        {
            QueueSystemModeToHardware(false);
        }
        
        /// <summary>
        /// Only queues the command. Setting LockStateCommandInProcess first disables both request
        /// buttons, so this pending slot cannot be overwritten before the chain sends it.
        /// </summary>
        private void QueueSystemModeToHardware(bool unlock)
        {
            mLastCommandWasUnlock = unlock;
            LockStateCommandInProcess = true;
            mPendingSetStateCommand = new SetSystemModeCommand(unlock ? SystemModes.OpenMode : SystemModes.CloseMode, OnSetSystemModeCommandResponse);
        }

        /// <summary>
        /// With unsaved edits, the user chooses through the dialog; otherwise the close waits for
        /// the chain.
        /// </summary>
        protected override void CancelCommandExecute()
        {
            if (IsChanged)
            {
                new DialogUnsavedChangesVM(mBoxHardware.Info, OnCancelResponse).Launch();
            }
            else
            {
                mIsPendingClose = true;
            }
        }

        /// <summary>
        /// A null answer keeps the overlay open, true saves and false reverts before closing. After
        /// a successful save, the delay send runs first and the close happens on the pass after its
        /// response. After a failed save, IsStatusError is set, so the close takes the error branch
        /// and warns about the unsent values.
        /// </summary>
        private void OnCancelResponse(bool? toSave)
        {
            if (toSave == null)
            {
                Log.Write("User canceled close");
                return;
            }
            
            if ((bool) toSave)
            {
                SaveCommandExecute();
            }
            else
            {
                ClearCommandExecute();
            }

            mIsPendingClose = true;
        }

        private bool ToggleAudioFeedbackCommandCanExecute()
        {
            return true;
        }

        private void ToggleAudioFeedbackCommandExecute()
        {
            AudioFeedbackIsEnabled = !AudioFeedbackIsEnabled;
            Log.Write($"User input: {nameof(AudioFeedbackIsEnabled)} set to {AudioFeedbackIsEnabled}");
        }

        /// <summary>
        /// Reads the in-memory DeviceParameters, which SaveDelayTimes updates only after the
        /// database write succeeds.
        /// </summary>
        private void ReloadDelayTimes()
        {
            LockDelayTime = mBoxHardware.DeviceParameters.LockDelayCount;
            UnlockDelayTime = mBoxHardware.DeviceParameters.UnlockDelayCount;
        }

        /// <summary>
        /// If the database write throws, the in-memory DeviceParameters keep their old values, so
        /// Clear still reverts to the last successful save.
        /// </summary>
        private void SaveDelayTimes()
        {
            Log.Write("Saving delay times to database");
            using (DbConnection dbConnection = DalFactory.GetDbConnection(mBoxHardware.Info.DbConnectionString))
            {
                dbConnection.Open();
                DeviceParametersDb deviceParametersDb = new DeviceParametersDb(dbConnection);
                Log.Write($"Saving {nameof(LockDelayTime)} of {LockDelayTime} to database");
                deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.LockDelayCount,
                                                         servicePort: LockDelayTime);
                Log.Write($"Saving {nameof(UnlockDelayTime)} of {UnlockDelayTime} to database");
                deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.UnlockDelayCount,
                                                         servicePort: UnlockDelayTime);
            }
            
            mBoxHardware.DeviceParameters.LockDelayCount = LockDelayTime;
            mBoxHardware.DeviceParameters.UnlockDelayCount = UnlockDelayTime;
            Log.Write("Save succeeded");
        }

        /// <summary>
        /// Returns LockHardwareNotFound when the toolbox, its hardware layer or its set-system-mode
        /// interface is null. The constructor dereferences the same chain without checks.
        /// </summary>
        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            if (toolboxHardware?.HardwareLayer?.SetSystemModeInterface == null)
            {
                return new ConditionInfo(ConditionCodes.LockHardwareNotFound, ConditionLocations.LockDiagnostics);
            }

            return new ConditionInfo(ConditionCodes.Success, ConditionLocations.LockDiagnostics);
        }

        /// <summary>
        /// Order matters: the delays must be loaded before the commands can be evaluated, and the
        /// timer must exist before anything can toggle audio. DetermineNextCommand runs last,
        /// because it starts the hardware chain.
        /// </summary>
        public LockDiagnosticsVM(IDeviceInfo info, ToolboxHardware boxHardware, Action<object> callback) 
            : base(GUIStrings.Diagnostics + ": " + GUIStrings.LockBoard, info)
        {
            Log.Write("Launching lock diagnostics");

            mCallback = callback;
            Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>()
                .Publish(DeviceOperatingModes.Diagnostics);
            mBoxHardware = boxHardware;
            mLockInterface = boxHardware.HardwareLayer.SetSystemModeInterface;

            ReloadDelayTimes();
            
            SaveCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_SaveDelaysCommand_Executed) 
            {
                CanExecuteDelegate = x => SaveCommandCanExecute(),
                ExecuteDelegate = x => SaveCommandExecute()
            };
            ClearCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_ClearDelaysCommand_Executed) 
            {
                CanExecuteDelegate = x => ClearCommandCanExecute(),
                ExecuteDelegate = x => ClearCommandExecute()
            };
            UnlockDelayIncreaseCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_UnlockDelayIncreaseCommand_Executed) 
            {
                CanExecuteDelegate = x => UnlockDelayIncreaseCommandCanExecute(),
                ExecuteDelegate = x => UnlockDelayIncreaseCommandExecute()
            };
            LockDelayIncreaseCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_LockDelayIncreaseCommand_Executed) 
            {
                CanExecuteDelegate = x => LockDelayIncreaseCommandCanExecute(),
                ExecuteDelegate = x => LockDelayIncreaseCommandExecute()
            };
            UnlockDelayDecreaseCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_UnlockDelayDecreaseCommand_Executed) 
            {
                CanExecuteDelegate = x => UnlockDelayDecreaseCommandCanExecute(),
                ExecuteDelegate = x => UnlockDelayDecreaseCommandExecute()
            };
            LockDelayDecreaseCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_LockDelayDecreaseCommand_Executed) 
            {
                CanExecuteDelegate = x => LockDelayDecreaseCommandCanExecute(),
                ExecuteDelegate = x => LockDelayDecreaseCommandExecute()
            };
            SendUnlockRequestCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_SendUnlockRequestCommand_Executed) 
            {
                CanExecuteDelegate = x => SendUnlockRequestCommandCanExecute(),
                ExecuteDelegate = x => SendUnlockRequestCommandExecute()
            };
            SendLockRequestCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_SendLockRequestCommand_Executed) 
            {
                CanExecuteDelegate = x => SendLockRequestCommandCanExecute(),
                ExecuteDelegate = x => SendLockRequestCommandExecute()
            };
            ToggleAudioFeedbackCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LockDiag_ToggleAudioFeedbackCommand_Executed, updateDeviceOperatingMode:false) 
            {
                CanExecuteDelegate = x => ToggleAudioFeedbackCommandCanExecute(),
                ExecuteDelegate = x => ToggleAudioFeedbackCommandExecute()
            };
            // Created stopped; it only runs while audio feedback is enabled.
            mAudioRefreshTimer = new PeriodicTimer(OnAudioRefreshTimerElapsed, AUDIO_INTERVAL_MILLISECONDS);
            
            // No pending flags are set yet, so this first pass sends a lock-state query and begins
            // polling.
            DetermineNextCommand();
        }
        
        /// <summary>
        /// Announces the lock state from the most recent successful query, not from a fresh
        /// hardware read.
        /// </summary>
        private void OnAudioRefreshTimerElapsed()
        {
            if (AudioFeedbackIsEnabled)
            {
                if (LockStateIsLocked)
                {
                    Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.LockLocked,"Locked"));
                }
                else
                {
                    Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.UnlockUnlocked,"Unlocked"));
                }
            }
        }

        /// <summary>
        /// Priority order: a close with an error status, then a saved delay send, then a queued
        /// lock or unlock request, then a normal close, and otherwise a lock-state poll. For
        /// example, after Save followed by a lock request, the delays go out first, and the request
        /// goes out on the pass after their response.
        /// </summary>
        private void DetermineNextCommand()
        {
            // Gives the GUI a chance to update
            System.Threading.Thread.Sleep(250);
            
            // A status error plus a pending close arises, for example, from a failed save chosen
            // in the cancel dialog, or from cancelling after a failed command.
            if (IsStatusError && mIsPendingClose)
            {
                // Show a dialog if we closed automatically due to a communications error
                if (UnsentChanges)
                {
                    new MessageOverlayVM(GUIStrings.UnsavedChangesFailedWarning, Info).Launch();
                }
                Log.Write(Log.Type.Error, "Closing window with status error");
                CloseWindow();
            }
            else if (mIsPendingSendDelayCommand)
            {
                mIsPendingSendDelayCommand = false;
                SendDelayTimesToHardware();
            }
            else if (mPendingSetStateCommand != null)
            {
                // The queued request stays in its slot while delays are sent. If the delay send
                // fails, UnsentChanges stays true, so the next pass sends the delays again and the
                // request keeps waiting.
                if (UnsentChanges)
                {
                    SendDelayTimesToHardware();
                }
                else
                {
                    // The slot is cleared before sending, so the pass triggered by the response
                    // does not send the request again.
                    IHardwareCommandProvider lockOpenCommand = mPendingSetStateCommand;
                    mPendingSetStateCommand = null;
                    SendCommandToHardware(lockOpenCommand);
                }
            }
            else if (mIsPendingClose)
            {
                Log.Write("Closing window");
                CloseWindow();
            }
            else
            {
                // Each query response calls back into this method, so polling repeats roughly
                // every 250 plus the round-trip time for as long as nothing else is pending.
                SendLockQueryRequest();
            }
        }

        /// <summary>
        /// The timer is disposed first, so no lock sound plays after the overlay finishes.
        /// </summary>
        private void CloseWindow()
        {
            Dispose();
            
            OnFinished();
        }

        private void Dispose()
        {
            if (mAudioRefreshTimer != null)
            {
                mAudioRefreshTimer.Dispose();
                mAudioRefreshTimer = null;
            }
        }

        /// <summary>
        /// With no interface nothing is sent and no response will come, so the DetermineNextCommand
        /// chain ends here.
        /// </summary>
        private void SendCommandToHardware(IHardwareCommandProvider command)
        {
            if (mLockInterface != null)
            {
                mLastCommandSent = command;
                mLockInterface.SendCommandToDevice(command);
            }
        }

        private void SendDelayTimesToHardware()
        {
            Log.Write($"Sending UnlockDelayTime {UnlockDelayTime} and LockDelayTime {LockDelayTime} to hardware");
            SendCommandToHardware(new SetLockDelayCommand(UnlockDelayTime, LockDelayTime, OnSetLockDelayCommandResponse));
        }
        
        private void SendLockQueryRequest()
        {
            SendCommandToHardware(new GetLockStateCommand(OnLockStateCommandResponse));
        }
        
        /// <summary>
        /// The lock state is only updated on success. updateOnSuccess is false, so successful polls
        /// neither log nor overwrite the status left by a lock, unlock or delay command, while
        /// failed polls still raise an error status.
        /// </summary>
        private void OnLockStateCommandResponse(CommandResults result, bool lockStateIsLocked, Action<CommandResults> callback)
        {
            callback?.Invoke(result);
            if (result == CommandResults.Success)
            {
                LockStateIsLocked = lockStateIsLocked;
            }
            UpdateStatus(result, ConditionLocations.LockDiagnostics_QueryLockResponse, false);
            DetermineNextCommand();
        }
        
        /// <summary>
        /// Success sets a success status only when updateOnSuccess is true. Timeout maps to
        /// NoCommsToLock, and Error or FatalError is classified from the last command's response.
        /// Any other result leaves the status unchanged.
        /// </summary>
        private void UpdateStatus(CommandResults result, ConditionLocations operationAttempted, bool updateOnSuccess=true)
        {
            if (updateOnSuccess || result != CommandResults.Success)
            {
                Log.Write($"Command {mLastCommandSent.GetHardwareCommand()} result {result} ({mLastCommandSent.Response})");
            }
            switch (result)
            {
                case CommandResults.Success:
                    if (updateOnSuccess)
                    {
                        IsStatusError = false;
                        StatusInfo = new ConditionInfo(ConditionCodes.Success, operationAttempted);
                    }
                    break;
                case CommandResults.Timeout:
                    IsStatusError = true;
                    StatusInfo = new ConditionInfo(ConditionCodes.NoCommsToLock, operationAttempted);
                    break;
                case CommandResults.Error:
                case CommandResults.FatalError:
                    IsStatusError = true;
                    StatusInfo = CreateFailure(result, operationAttempted);
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// UnsolicitedResponse maps to LockComsError and OpenTimedOut maps to LockTimedOut; every
        /// other response code maps to Failure.
        /// </summary>
        private ConditionInfo CreateFailure(CommandResults result, ConditionLocations operationAttempted)
        {
            ConditionCodes conditionCode;
            
            switch (mLastCommandSent.Response)
            {
                case HardwareResponseCodes.UnsolicitedResponse:
                    conditionCode = ConditionCodes.LockComsError;
                    break;
                case HardwareResponseCodes.OpenTimedOut:
                    conditionCode = ConditionCodes.LockTimedOut;
                    break;
                default:
                    conditionCode = ConditionCodes.Failure;
                    break;
            }
            
            return new ConditionInfo(conditionCode, operationAttempted);
        }

        /// <summary>
        /// Clearing the in-process flag re-enables the lock and unlock buttons before the chain
        /// continues.
        /// </summary>
        private void OnSetSystemModeCommandResponse(CommandResults result)
        {
            UpdateStatus(result, mLastCommandWasUnlock?ConditionLocations.Unlock:ConditionLocations.Lock);
            LockStateCommandInProcess = false;
            DetermineNextCommand();
        }
        
        /// <summary>
        /// Only a successful response clears UnsentChanges, and that is what releases a waiting
        /// lock or unlock request.
        /// </summary>
        private void OnSetLockDelayCommandResponse(CommandResults result)
        {
            UpdateStatus(result, ConditionLocations.DelayTimes);
            if (result == CommandResults.Success)
            {
                UnsentChanges = false;
            }
            DetermineNextCommand();
        }

        /// <summary>
        /// Restores Normal operating mode before finishing, then notifies the creator with a null
        /// argument.
        /// </summary>
        protected override void OnFinished()
        {
            Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>()
                .Publish(DeviceOperatingModes.Normal);
            base.OnFinished();
            mCallback?.Invoke(null);
        }
    }
}
