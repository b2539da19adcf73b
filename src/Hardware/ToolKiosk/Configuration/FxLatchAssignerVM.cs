/*
 * Guides a technician through reassigning addresses to locker door latches. A queue of step
 * actions is run one at a time by NextTask, and each step ends by calling NextTask again, either
 * directly or from a dialog answer or a hardware command callback. Hardware commands go out on a
 * background task, and their results are turned into ConditionInfo values; any non-Okay result
 * ends the run with a failure message. The last step streams text responses from the hardware,
 * recording each assigned address and colouring its door in LockerVM. It also sets flags that
 * OnDoorClosingSequenceProcess reads to decide between success, restart and failure.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using System.Windows.Media;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlDevice.Hardware.CommandsDralaNix;
using System.Linq;
using ToolControlDevice.Hardware.Commands;
using Common;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.ToolKiosk.Configuration
{
    public class FxLatchAssignerVM : AbstractStandardDeviceOverlayVM
    {
        #region Fields

        /// <summary>
        /// Brush built from the StdOkayColor resource; it is painted on a door once that door's
        /// latch reports an assigned address.
        /// </summary>
        private readonly Brush mAssignedBrush;
        /// <summary>
        /// Pending steps. NextTask dequeues and runs one per call, and a restart replaces the queue
        /// with a fresh list that skips the start warning.
        /// </summary>
        private Queue<Action> mTaskList;
        private readonly IDeviceInfo mDeviceInfo;
        private readonly ToolReturnHardware mToolReturnHardware;
        /// <summary>
        /// Addresses of layout items with Address greater than zero, so items at zero or below are
        /// never expected to be assigned.
        /// </summary>
        private readonly List<int> mExpectedAddresses;
        /// <summary>
        /// Addresses reported as assigned in the current run; StartProcess recreates it, so it is
        /// null until that step has run.
        /// </summary>
        private List<int> mAssignedAddresses;
        private readonly Action<object> mFinishCallback;

        /// <summary>
        /// Set in StartProcess and never cleared. Once a run reaches that step, OnFinished
        /// reinitializes the hardware layer whether the run succeeded or failed.
        /// </summary>
        private bool mRestartRequired;
        /// <summary>
        /// Keeps a restarted run from logging a second start event.
        /// </summary>
        private bool mStartLogged;
        private string mCurrentInstructions;
        private bool mWaitingForUserConfirm;
        /// <summary>
        /// These four outcome flags are filled in by CheckSetAddressCommandResponse during the
        /// closing sequence, read by OnDoorClosingSequenceProcess, and reset in StartProcess.
        /// </summary>
        private bool mUserDoorWaitTimedOut;
        private bool mAllExpectedAddressesAssigned;
        private bool mAll127AddressesAssigned;
        private bool mError;

        #endregion
        #region Constructor and initialization

        /// <summary>
        /// Builds the locker view and the step queue but sends nothing; Activate runs the first
        /// step. layoutItems must be non-null here, and PreConditionCheck checks that before
        /// construction.
        /// </summary>
        public FxLatchAssignerVM(IDeviceInfo deviceInfo, List<FxModuleItem> layoutItems, ToolReturnHardware toolReturnHardware, Action<object> callback, bool suppressStartWarning = false) :
            base(GUIStrings.FxLatchAddressAssignment, deviceInfo)
        {
            mDeviceInfo = deviceInfo;
            LockerVM = new FxLockerVM(deviceInfo, layoutItems, false);
            mToolReturnHardware = toolReturnHardware;
            mFinishCallback = callback;

            mExpectedAddresses = layoutItems.Where(i => i.Address > 0).Select(i => i.Address).ToList();

            var color = (Color)Application.Current.FindResource("StdOkayColor");
            mAssignedBrush = FxLockerVM.GetBrush((color, color));

            mTaskList = new Queue<Action>(GetActionList(suppressStartWarning));
        }

        /// <summary>
        /// Checks in order that a door control interface is reachable and that the layout has at
        /// least one item; the first failing check decides the code.
        /// </summary>
        public static ConditionInfo PreConditionCheck(ToolReturnHardware toolReturnHardware, List<FxModuleItem> layoutItems)
        {
            ConditionInfo returnValue;
            
            if (toolReturnHardware?.HardwareLayer?.DoorControlInterface == null)
                returnValue = new ConditionInfo(ConditionCodes.HardwareNotConnected, ConditionLocations.FxLatchAssignerVM_StartProcessRequest);
            else if (layoutItems == null || layoutItems.Count == 0)
                returnValue = new ConditionInfo(ConditionCodes.NoDataFound, ConditionLocations.FxLatchAssignerVM_StartProcessRequest);
            else
                returnValue = new ConditionInfo(ConditionCodes.Okay, ConditionLocations.FxLatchAssignerVM_StartProcessRequest);

            return returnValue;
        }

        /// <summary>
        /// Switches the device into configuration mode before any step runs; the null result makes
        /// NextTask start the first queued step.
        /// </summary>
        public override void Activate()
        {
            mDeviceInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Configuration);

            NextTask(null);
            base.Activate();
        }


        /// <summary>
        /// Restores normal operating mode and notifies the caller, then reinitializes the hardware
        /// if needed, before the base class finishes.
        /// </summary>
        protected override void OnFinished()
        {
            mDeviceInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);

            mFinishCallback?.Invoke(null);

            if (mRestartRequired)
                mDeviceInfo.HardwareLayer.Reinitialize();

            base.OnFinished();
        }

        protected override bool CancelCommandCanExecute()
        {
            // So user can't go back
            return false;
        }

        /// <summary>
        /// Step order matters: debug mode is set, existing latch addresses are read and reset, all
        /// doors are opened and confirmed open, and then the closing sequence assigns new
        /// addresses.
        /// </summary>
        private List<Action> GetActionList(bool suppressStartWarning)
        {
            var returnValue = new List<Action>()
            {
                PromptUserToConfirmProcessStart,

                StartProcess,
                GetCurrentLatchAddressesAndResetThem,

                OpenAllDoors,
                PromptUserToConfirmAllDoorsOpenedSuccessfully,

                GiveUserDoorClosingInstructions,
                StartDoorClosingSequenceProcess,
            };

            // Drops the warning prompt at index 0, leaving six steps; a restart always passes
            // true, so the warning is not shown again.
            if (suppressStartWarning)
                returnValue.RemoveAt(0);
            
            return returnValue;
        }

        #endregion
        #region Finite State Machine

        public string CurrentInstructions
        {
            get { return mCurrentInstructions; }
            set { mCurrentInstructions = value; OnPropertyChanged(nameof(CurrentInstructions)); }
        }

        public bool WaitingForUserConfirm
        {
            get { return mWaitingForUserConfirm; }
            set { mWaitingForUserConfirm = value; OnPropertyChanged(nameof(WaitingForUserConfirm)); }
        }

        public FxLockerVM LockerVM { get; }

        private void PromptUserToConfirmProcessStart()
        {
            var msg = GUIStrings.FxLatchAddressAssignment + "\n" +
                    GUIStrings.Warning + "\n" +
                    GUIStrings.OnlyProceedWithTechSupport + "\n" +
                    GUIStrings.ImproperUseWillAffectSystemOperation;

            new DialogOverlayVM
            (
                msg, mDeviceInfo, OnPromptUserToConfirmProcessStartResponse,
                GUIStrings.Continue, GUIStrings.Cancel
            )
            .Launch();
        }

        /// <summary>
        /// Declining the warning ends the run as UserCanceledOperation before anything is sent to
        /// the hardware.
        /// </summary>
        private void OnPromptUserToConfirmProcessStartResponse(bool confirmed)
        {
           NextTask(new ConditionInfo(confirmed ? ConditionCodes.Okay : ConditionCodes.UserCanceledOperation, ConditionLocations.FxLatchAssignerVM_StartProcessResponseCheck));
        }

        /// <summary>
        /// Resets per-run state so a restart starts clean. Failures while logging or clearing
        /// colours are only logged, so they cannot stop the run.
        /// </summary>
        private void StartProcess()
        {
            try
            {
                if (!mStartLogged)
                {
                    mStartLogged = true;
                    mDeviceInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Started(mDeviceInfo.EventInfo, GUIStrings.FxLatchAddressAssignment));
                }

                LockerVM.ClearAllBackgroundColors();
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            mUserDoorWaitTimedOut = false;
            mAll127AddressesAssigned = false;
            mAllExpectedAddressesAssigned = false;
            mAssignedAddresses = new List<int>();
            mError = false;
            // Set before any command is sent, so even a failed debug-mode command leads to a
            // hardware reinitialize on finish.
            mRestartRequired = true;

            CurrentInstructions = GUIStrings.Preparing;
            // Completion goes through OnCommandResult, which starts the next step only on success.
            SendCommandToHardware(
                    new SetDebugModeCommand(true,
                        x => OnCommandResult(x, ConditionLocations.FxLatchAssignerVM_StartProcessInit)),
                    ConditionLocations.FxLatchAssignerVM_StartProcessInit
                ); // Turn debug mode on
        }

        private void GetCurrentLatchAddressesAndResetThem()
        {
            SendCommandToHardware(new GetInstalledLatchNumbersCommand(OnGetCurrentLatchAddressesResult), ConditionLocations.FxLatchAssignerVM_GetInstalledLatchNumbersResponseCheck);
        }

        /// <summary>
        /// A failed read ends the run with HardwareInitiatedCancel. On success the addresses just
        /// read are passed straight to the reset command, whose result moves the queue on.
        /// </summary>
        private void OnGetCurrentLatchAddressesResult(CommandResults result, List<int> addresses)
        {
            if (result != CommandResults.Success)
            {
                NextTask(new ConditionInfo(ConditionCodes.HardwareInitiatedCancel, ConditionLocations.FxLatchAssignerVM_GetInstalledLatchNumbersResponseCheck));
                return;
            }

            ResetAllLatchAddresses(addresses);
        }
        private void ResetAllLatchAddresses(List<int> latchAddresses)
        {
            // Completion goes through OnCommandResult, so OpenAllDoors runs only if the reset
            // succeeded.
            SendCommandToHardware(new ResetLatchAddressCommand(-1, x => OnCommandResult(x, ConditionLocations.FxLatchAssignerVM_ResetLatchAddressResponseCheck), true, latchAddresses), ConditionLocations.FxLatchAssignerVM_ResetLatchAddressResponseCheck); 
        }


        /// <summary>
        /// Announces and shows the warning; the open command is sent only after the user dismisses
        /// the message.
        /// </summary>
        private void OpenAllDoors()
        {
            mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, GUIStrings.FxLatchAssignment_DoorOpenWarning));

            new MessageOverlayVM
            ( GUIStrings.FxLatchAssignment_DoorOpenWarning, mDeviceInfo, 
                () => 
                {
                    SendCommandToHardware(
                        new OpenLatchCommand(new List<int> { 127 }, x => OnCommandResult(x, ConditionLocations.FxLatchAssignerVM_OpenLatchResponseCheck), 4), 
                        ConditionLocations.FxLatchAssignerVM_OpenLatchResponseCheck);
                 }
            ).Launch();
        }

        private void PromptUserToConfirmAllDoorsOpenedSuccessfully()
        {
            mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, GUIStrings.FxLatchAssignment_ConfirmOpenDoors));

            new DialogOverlayVM(GUIStrings.FxLatchAssignment_ConfirmOpenDoors, mDeviceInfo, OnPromptUserToConfirmAllDoorsOpenedSuccessfullyResponse).Launch();
        }

        private void OnPromptUserToConfirmAllDoorsOpenedSuccessfullyResponse(bool confirmed)
        {
            // A "no" answer ends the run as UserCanceledAdministration, which differs from the
            // start prompt's UserCanceledOperation.
            NextTask(new ConditionInfo(confirmed ? ConditionCodes.Okay : ConditionCodes.UserCanceledAdministration, ConditionLocations.FxLatchAssignerVM_ConfirmOpenAllDoorsResponseCheck));
        }

        private void GiveUserDoorClosingInstructions()
        {
            mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, GUIStrings.FxLatchAssignmentDoorCloseShortInstructions + " " + GUIStrings.PressOkToStart));

            // The user dismissing this message is what starts the closing sequence.
            new MessageOverlayVM(GUIStrings.FxLatchAssignmentDoorCloseShortInstructions + " " + GUIStrings.PressOkToStart, mDeviceInfo, () => { NextTask(null); }).Launch();
        }

        private void StartDoorClosingSequenceProcess()
        {
            CurrentInstructions = GUIStrings.FxLatchAssignment_CloseDoors;
            // CheckSetAddressCommandResponse sees each text line while the command runs and
            // returns true to stop reading; OnDoorClosingSequenceProcess then receives the overall
            // result.
            SendCommandToHardware(new SetLatchAddressSequentialCommand(1, CheckSetAddressCommandResponse, OnDoorClosingSequenceProcess, true), ConditionLocations.FxLatchAssignerVM_CloseDoorsSequenceResult); // Start looking for latches
        }

        /// <summary>
        /// Handles one response line. A three-token line with "&lt;Address" and a numeric second
        /// token records that address: "&lt;Address 2 assigned&gt;" adds 2, colours door 2 and
        /// speaks "2". "OK" stops reading, and the door close timeout line sets
        /// mUserDoorWaitTimedOut. An "&lt;I2C" line counts as success only if it matches the
        /// address 127 timeout text exactly; any other such line sets mError. All other lines are
        /// ignored.
        /// </summary>
        private bool CheckSetAddressCommandResponse(string response)
        {
            try
            {
                var responseParts = response.Split(' ');
                if (responseParts.Length == 3) // it's a latch response <Latch 3 6>
                {
                    if (responseParts[0] == "<Address" && Int32.TryParse(responseParts[1], out Int32 latchAddress)) // <Address 2 assigned>
                    {
                        mAssignedAddresses.Add(latchAddress);
                        LockerVM.SetDoorBackgroundBrush(latchAddress, mAssignedBrush);
                        mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, latchAddress.ToString()));

                        // Except ignores duplicates and extra addresses. For example, expected
                        // {1,2} and assigned {2,5,1} give an empty difference, which sets the
                        // flag.
                        var myExcept = mExpectedAddresses.Except(mAssignedAddresses);
                        if (myExcept.Count() == 0)
                        {
                            mAllExpectedAddressesAssigned = true;
                        }
                    }
                }
                else if (response == "OK")
                {
                    return true; // Last Action
                }
                else if (response == "<Door Close Wait Timeout>")
                {
                    // The unassigned list is only logged here; whether to restart is decided later
                    // from the flags.
                    var unassignedAddresses = mExpectedAddresses.Except(mAssignedAddresses).ToList();
                    Log.Write($"Door close wait timeout. Assigned {mAssignedAddresses.Count} addresses.\nUnassigned addresses = {string.Join(",", unassignedAddresses)}");
                    if (unassignedAddresses.Count == 0)
                    {
                        Log.Write(Log.Type.Warning, "Timeout even though all expected addresses were assigned.  The hardware thinks there are more latches than assigned");
                    }
                    else
                    {
                        Log.Write(Log.Type.Warning, "Timeout with unassigned addresses.  Possible causes: user delay, extra latches defined, dead/unresponsive latch, doors not open at start, doors closed simultaneously");
                    }

                    mUserDoorWaitTimedOut = true;
                }
                else if (response.StartsWith("<I2C"))
                {
                    if (response == "<I2C ADD SEQ Response Timeout Address 127>")
                    {
                        mAll127AddressesAssigned = true;
                    }
                    else
                    {
                        mError = true;
                    }
                }

                return false; // Continue reading, don't give up (such as response from timeout reset)
            }
            catch (Exception e)
            {
                // A null response also lands here, since Split would throw on it.
                Log.Write(e);
                mError = true;

                return true; // Something went wrong with the split (index error), give up
            }
        }

        /// <summary>
        /// Checks the flags in priority order: timeout first, then error, then whether the address
        /// 127 timeout line was seen. A timeout with every expected address assigned fails at once,
        /// while a timeout with addresses still missing offers a restart.
        /// </summary>
        private void OnDoorClosingSequenceProcess(CommandResults result)
        {
            if (mUserDoorWaitTimedOut)
            {
                mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, GUIStrings.Timeout));

                if (mAllExpectedAddressesAssigned)
                {
                    CurrentInstructions = "All expected addresses were assigned, but hardware is still reporting unassigned latches.";
                    NextTask(new ConditionInfo(ConditionCodes.FormattingException, ConditionLocations.FxLatchAssignerVM_UserConfirmRestartResponseCheck, "Expected addresses assigned"));
                }
                else
                {
                    // Restart rebuilds the queue without the warning, so StartProcess runs again
                    // and clears the flags and the assigned list. Cancel ends the run as
                    // UserCanceledOperation.
                    new DialogOverlayVM(GUIStrings.FxLatchAddressAssignment + "\n" + GUIStrings.FxLatchAssignment_DoorCloseTimeout, mDeviceInfo, x => OnRestartProcessResponse(x, ConditionLocations.FxLatchAssignerVM_UserConfirmRestartResponseCheck), GUIStrings.Restart, GUIStrings.Cancel).Launch();
                    CurrentInstructions = GUIStrings.FxLatchAssignment_DoorCloseTimeout;
                }

                // The dialog's answer drives the next move, so nothing more happens here.
                return;
            }

            if (mError)
            {
                mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, GUIStrings.Error));

                CurrentInstructions = GUIStrings.Error;
                NextTask(new ConditionInfo(ConditionCodes.GeneralError, ConditionLocations.FxLatchAssignerVM_UserConfirmRestartResponseCheck));
                return;
            }

            // Success requires the I2C address 127 timeout line. A sequence that ended without it,
            // and without a timeout or an error, is reported as FormattingException.
            if (mAll127AddressesAssigned)
            {
                CurrentInstructions = GUIStrings.Success;
                // With the queue now empty, this null result makes NextTask log completion and
                // finish.
                NextTask(null);
            }
            else
            {
                mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, GUIStrings.Timeout));

                CurrentInstructions = GUIStrings.Error;
                NextTask(new ConditionInfo(ConditionCodes.FormattingException, ConditionLocations.FxLatchAssignerVM_UserConfirmRestartResponseCheck, "expected addresses NOT assigned"));
            }
        }

        private void OnRestartProcessResponse(bool restart, ConditionLocations location)
        {
            if (restart)
            {
                // Passing true skips the warning prompt, so the rerun starts at StartProcess.
                mTaskList = new Queue<Action>(GetActionList(true));
                NextTask(null);
            }
            else
                NextTask(new ConditionInfo(ConditionCodes.UserCanceledOperation, location));
        }

        /// <summary>
        /// Moves the run on: a null or Okay result starts the next step, and after the last step
        /// the run is logged as completed and the overlay finishes. Any other result ends the run
        /// there, logged as canceled and shown to the user before the overlay finishes.
        /// </summary>
        private void NextTask(ConditionInfo result)
        {
            if (result != null && result.Condition != ConditionCodes.Okay)
            {
                Log.Write(Log.Type.Warning, result.DevInfo());
                mDeviceInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Canceled(mDeviceInfo.EventInfo, $"{GUIStrings.FxLatchAddressAssignment}: {result.Condition}"));
                WaitingForUserConfirm = false;
                // OnFinished runs only after the user dismisses the failure message.
                new MessageOverlayVM($"{GUIStrings.FxLatchAddressAssignment}\n{GUIStrings.Failed}: {result.Condition}", mDeviceInfo, OnFinished).Launch();
                return;
            }

            if (mTaskList.Count > 0)
            {
                // Most steps return at once after launching a dialog or command, so NextTask is
                // re-entered later from their callbacks instead of looping here.
                mTaskList.Dequeue()();
                return;
            }

            mDeviceInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Completed(mDeviceInfo.EventInfo, GUIStrings.FxLatchAddressAssignment));
            OnFinished();
        }

        /* Common Helper Methods */
        private void OnCommandResult(CommandResults result, ConditionLocations location)
        {
            // Any result other than Success becomes HardwareInitiatedCancel, which ends the run.
            NextTask(new ConditionInfo(result == CommandResults.Success ? ConditionCodes.Okay : ConditionCodes.HardwareInitiatedCancel,
                location));
        }

        /// <summary>
        /// Sends the command from a background task. If ThreadHelper invokes the second delegate,
        /// the run ends with CommunicationsTimeout at the given location.
        /// </summary>
        private void SendCommandToHardware(IHardwareCommandProvider command, ConditionLocations location)
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler
                (
                    location, mDeviceInfo,
                    () =>
                    {
                        mToolReturnHardware.HardwareLayer.DoorControlInterface.SendCommandToDevice(command);
                    },
                    () => { NextTask(new ConditionInfo(ConditionCodes.CommunicationsTimeout, location)); }
                );
        }

        #endregion
    }
}
