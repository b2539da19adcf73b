/*
 * Runs a step-by-step diagnostic for a kiosk locker door that will not close, mixing sensor polls
 * with user prompts. A door address comes from the constructor or a picker. The plunger sensor is
 * then read and expected to show open. Next the user is asked about the key slot and, if needed,
 * told to lock it. The user then holds the door shut while the sensor is read again. Last, the
 * latch is cycled through the door-open-and-monitor routine and the user says whether the door
 * stayed closed. Each step appends a row to mCurrentMonitor, which the next callback finishes;
 * every ending branch adds a "Complete" row and clears ProcessActive.
 */
using System;
using System.Collections.Generic;


using Common;
using ToolControlSystem;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Diagnostics;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlOperations.EventLog.Events;
using ToolControlOperations.EventLog.Events.Device;
using Constants = ToolControlSystem.Enums;
using LocalizedText = ToolControlSystem.LocalizedText.GUIStrings;
using LocalizedEnums = ToolControlSystem.LocalizedEnums;

namespace ToolControlDevice.Hardware.ToolKiosk.Diagnostics
{
   public class FxDoorNoCloseTroubleshootingVM : AbstractDiagnosticsVM
   {
      /// <summary>
      /// Gives access to the door control interface; both sensor polls send
      /// GetDoorOpenStatusCommand through it.
      /// </summary>
      readonly ToolControlDevice.Hardware.ToolKiosk.ToolReturnHardware mToolReturnHardware;
      readonly IDeviceInfo mDeviceInfo;
      /// <summary>
      /// Null means no door has been chosen yet, so Activate shows the picker instead of polling.
      /// Every method that reads .Value runs only after this has been set.
      /// </summary>
      int? mProblemAddress;
      /// <summary>
      /// Set only when the user reports the key slot as unlocked and is told to lock it. It adds
      /// "Locking Door /" to the resolved summary in the final row.
      /// </summary>
      bool mUserReportedUnlockedWithKey;
      /// <summary>
      /// Invoked with null from OnFinished, after the device has been switched back to normal mode.
      /// </summary>
      readonly Action<object> mCallback;

      /// <summary>
      /// The row currently being written to; AddNewTestHeader replaces it, so each step finishes
      /// the old row before adding a new one.
      /// </summary>
      DiagnosticTestMonitor mCurrentMonitor;

      /// <summary>
      /// The subtitle truncates long location names: a 60-character name shows its first 50
      /// characters plus "...", followed by the serial number in parentheses.
      /// </summary>
      public FxDoorNoCloseTroubleshootingVM(IDeviceInfo info, ToolReturnHardware toolReturnHardware, Action<object> callback, int? problemAddress = null)
         : base(LocalizedText.Diagnostics + ": " + LocalizedText.FxDoorWontCloseDiagnosticsTitle
              , info
              , (info.DeviceLocation.Name.Length > 50 ? info.DeviceLocation.Name.Substring(0, 50) + "..." : info.DeviceLocation.Name) + " (" + info.Device.SerialNumber + ")")
      {
         mDeviceInfo = info;
         mToolReturnHardware = toolReturnHardware;
         mCallback = callback;
         mProblemAddress = problemAddress;

         // The "▶" menu item restarts the whole procedure from door selection.
         mMenuOptionsCollection.Add(new MainMenuItem("▶", () => { RestartProcessCommandExecute(); }));

         // Switches the device into Diagnostics mode as soon as the screen is built; OnFinished
         // publishes Normal to switch it back.
         Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
      }

      /// <summary>
      /// The null-conditional chain returns Offline if the hardware object, its HardwareLayer or
      /// its DoorControlInterface is null. Otherwise it returns NormalCondition, and the caller can
      /// build this view model knowing both polls have an interface to send to.
      /// </summary>
      public static ConditionInfo PreConditionCheck(ToolReturnHardware toolReturnHardware)
      {

         if (toolReturnHardware?.HardwareLayer?.DoorControlInterface == null)
         {
            return new ConditionInfo(Constants.ConditionCodes.Offline
                                    , Constants.ConditionLocations.FxDoorNoCloseDoorControlInterface
                                    , null);
         }

         return new ConditionInfo(Constants.ConditionCodes.NormalCondition
                                 , Constants.ConditionLocations.FxDoorNoCloseDoorControlInterface
                                 , null);
      }

      /// <summary>
      /// Clears the chosen door so Activate shows the picker again instead of reusing the previous
      /// door. It also resets the key flag so a prior run's locking step does not appear in the new
      /// summary.
      /// </summary>
      private void RestartProcessCommandExecute()
      {
         mProblemAddress = null;
         mUserReportedUnlockedWithKey = false;
         ClearTestItems();
         Activate();
      }


      /// <summary>
      /// Marks the process active first, so any ending branch can later set ProcessActive false.
      /// </summary>
      public override void Activate()
      {
         UpdateTestInfo();
         ProcessActive = true;

         // A door address given to the constructor skips the picker and goes straight to the first
         // sensor poll.
         if (mProblemAddress != null)
         {
            RequestProblemDoorOpenState();
         }
         else
         {
            new FxLocker.FxDoorPickerVM(mDeviceInfo, OnProblemDoorSelected, LocalizedText.Select + ": " + LocalizedText.FxDoorWontCloseDiagnosticsTitle).Launch();
         }

      }



      /// <summary>
      /// Logs the end of diagnostics mode and restores Normal operating mode before running the
      /// base finish and notifying the caller.
      /// </summary>
      protected override void OnFinished()
      {
         mDeviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DiagnosticsModeEnded(Info.EventInfo, "Door won't close Diagnostics"));
         Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
         base.OnFinished();
         mCallback?.Invoke(null);
      }

      /// <summary>
      /// Creates the new row and makes it current. Any row still held in mCurrentMonitor is no
      /// longer reachable through this field, so callers finish it first.
      /// </summary>
      void AddNewTestHeader(Constants.ConditionLocations location, string header, string details = null)
      {
         mCurrentMonitor = new DiagnosticTestMonitor(0, header, location);
         AddTestItem(mCurrentMonitor);

         if (details != null)
         {
            mCurrentMonitor.UpdateDetails(details);
         }
      }

      /// <summary>
      /// A null address means the picker was dismissed without a choice. That run ends with a
      /// single UserCanceled row and no hardware command.
      /// </summary>
      void OnProblemDoorSelected(int? problemDoorAddress)
      {
         if (problemDoorAddress != null)
         {
            Log.Write($"User selected {problemDoorAddress.Value} as stuck door latch");

            mProblemAddress = problemDoorAddress;
            RequestProblemDoorOpenState();
         }
         else
         {
            Log.Write("User did not select stuck door latch");
            AddNewTestHeader(Constants.ConditionLocations.FxDoorNoCloseUserAction, LocalizedText.Cancelled, LocalizedText.UserSelected + ": " + LocalizedText.None);
            mCurrentMonitor.Finish(Constants.ConditionCodes.UserCanceled, null, true);
            ProcessActive = false;
         }
      }

      /// <summary>
      /// The first poll assumes the door is standing open, so a closed reading is treated as
      /// unexpected.
      /// </summary>
      void RequestProblemDoorOpenState()
      {
         AddNewTestHeader(Constants.ConditionLocations.FxDoorNoCloseUserAction, $"{LocalizedText.UserSelected}: {LocalizedText.Latch} {mProblemAddress.Value}"
                        , LocalizedText.PollingHardware + ": " + LocalizedText.FxDoorPlungerSensor);


         mToolReturnHardware.HardwareLayer.DoorControlInterface.SendCommandToDevice(

            new GetDoorOpenStatusCommand(mProblemAddress.Value
                                       , false
                                       , OnRequestProblemDoorOpenStateResult));
      }

      /// <summary>
      /// On Success with the door open, the sensor row passes and the key-slot question starts.
      /// Closed ends the run with UnexpectedDoorClosed. Any other result ends it with a timeout or
      /// general send-failure code.
      /// </summary>
      void OnRequestProblemDoorOpenStateResult(CommandResults result, bool isOpen)
      {
         if (result == CommandResults.Success)
         {
            if (isOpen)
            {
               mCurrentMonitor.UpdateDetails(LocalizedText.FxDoorPlungerSensor + " " + LocalizedText.Open);
               mCurrentMonitor.Finish(Constants.ConditionCodes.NormalCondition, null, true);
               // Both choices in the dialog below are answered by OnIsLatchProperlyLockedResult.
               AddNewTestHeader(Constants.ConditionLocations.FxDoorNoCloseGUI, LocalizedText.CheckingFor + ": " + LocalizedEnums.EnumStrings.ToolStatuses_UnlockedWithKey);
               mCurrentMonitor.UpdateDetails(LocalizedText.UserPrompt + ": " + LocalizedText.CheckKeySlotOrientationPrompt);
               new DialogOverlayVM(LocalizedText.CheckKeyHoleProblemDoor
                                             + "\n" + LocalizedText.CheckKeySlotOrientationPrompt
                                 , mDeviceInfo
                                 , OnIsLatchProperlyLockedResult
                                 , LocalizedText.Vertical
                                 , LocalizedText.Horizontal).Launch();
            }
            else
            {
               mCurrentMonitor.UpdateDetails(LocalizedText.FxDoorPlungerSensor + ": " + LocalizedText.Closed);
               mCurrentMonitor.UpdateDetails(LocalizedText.TestAssumesDoorIsOpen);

               mCurrentMonitor.Finish(Constants.ConditionCodes.UnexpectedDoorClosed, null, true);

               // The argument mCurrentMonitor.Location is read before AddNewTestHeader replaces
               // the field, so the Complete row reuses the location of the row just finished.
               AddNewTestHeader(mCurrentMonitor.Location, LocalizedText.Complete);

               // The Complete row repeats the closed reading and then lists checks for the user:
               // correct door, plunger range, door open. It ends with the note that a correct door
               // state points to a bad plunger sensor.
               mCurrentMonitor.ReplaceDetails(LocalizedText.FxDoorPlungerSensor + ": " + LocalizedText.Closed);
               mCurrentMonitor.UpdateDetails(LocalizedText.TestAssumesDoorIsOpen);
               mCurrentMonitor.UpdateDetails(LocalizedText.MakeSureCorrectDoorSelected);
               mCurrentMonitor.UpdateDetails(LocalizedText.CheckPlungerFullRange);
               mCurrentMonitor.UpdateDetails(LocalizedText.MakeSureDoorIsOpen);
               mCurrentMonitor.UpdateDetails(LocalizedText.CorrectDoorStateMeansBadPlungerSensor);

               mCurrentMonitor.Finish(Constants.ConditionCodes.UnexpectedDoorClosed, null, true);
               ProcessActive = false;
            }
         }
         else
         {
            mCurrentMonitor.UpdateDetails(LocalizedText.Error + ": " + LocalizedText.FxDoorPlungerSensor);

            // Timeout is mapped to its own code; every other non-Success result becomes the
            // general send-failure code.
            var errorCode = result == CommandResults.Timeout
                              ? Constants.ConditionCodes.SendCommandToDeviceTimeout
                              : Constants.ConditionCodes.GeneralSendCommandToDeviceFailure;

            mCurrentMonitor.Finish(errorCode, null, true);
            AddNewTestHeader(mCurrentMonitor.Location, LocalizedText.Complete, LocalizedText.Error + ": " + LocalizedText.FxDoorPlungerSensor);
            // The same error code finishes both the sensor row and the Complete row.
            mCurrentMonitor.Finish(errorCode, null, true);
            ProcessActive = false;
         }
      }

      /// <summary>
      /// The code records true as the "Vertical (Locked)" answer and false as "Horizontal
      /// (Unlocked)".
      /// </summary>
      void OnIsLatchProperlyLockedResult(bool isLocked)
      {
         Log.Write("User reported: door is " + (isLocked ? "locked" : "unlocked"));
         mCurrentMonitor.UpdateDetails(LocalizedText.UserSelected + ": " + (isLocked ? LocalizedText.Vertical : LocalizedText.Horizontal)
                                                                         + " (" + (isLocked ? LocalizedText.Locked : LocalizedText.Unlocked) + ")");

         // A locked latch needs no key step, so it goes straight to the hold-closed step.
         if (isLocked)
         {
            HaveUserCloseDoor();
            return;
         }

         mCurrentMonitor.UpdateDetails(LocalizedText.UserPrompt + ": " + LocalizedText.LockWithKeyPrompt);
         mUserReportedUnlockedWithKey = true;
         new DialogOverlayVM(LocalizedText.UnlockedIndicator
                                   + "\n" + LocalizedText.LockWithKeyPrompt
                           , mDeviceInfo
                           , OnUserContinueAfterToldToLockDoor
                           , LocalizedText.OK
                           , LocalizedText.Cancel).Launch();
      }
      
      /// <summary>
      /// OK continues down the same path as a locked answer; Cancel ends the run as UserCanceled.
      /// </summary>
      void OnUserContinueAfterToldToLockDoor(bool userContinue)
      {
         Log.Write("User selected " + (userContinue ? "continue" : "cancel"));

         if (userContinue)
         {
            HaveUserCloseDoor();
            return;
         }

         mCurrentMonitor.Finish(Constants.ConditionCodes.UserCanceled, null, true);
         AddNewTestHeader(mCurrentMonitor.Location, LocalizedText.Complete, LocalizedText.LockWithKeyPrompt);
         mCurrentMonitor.Finish(Constants.ConditionCodes.UserCanceled, null, true);
         ProcessActive = false;
      }

      /// <summary>
      /// Both the locked answer and the continue-after-locking answer arrive here, so the key-check
      /// row is finished as NormalCondition. A new row is then opened at the latch location.
      /// </summary>
      void HaveUserCloseDoor()
      {
         mCurrentMonitor.Finish(Constants.ConditionCodes.NormalCondition, null, true);
         AddNewTestHeader(Constants.ConditionLocations.FxDoorNoCloseLatch, LocalizedText.CyclingSolenoid, LocalizedText.UserPrompt + ": " + LocalizedText.StuckLatchDoorHoldThenReleasePrompt);

         new DialogOverlayVM(LocalizedText.StuckLatchDoorHoldThenReleasePrompt  + "\n" + LocalizedText.PressOkWhenReadyOrWaitForTimeout
                           , mDeviceInfo
                           , OnUserIsManuallyClosingDoor
                           , LocalizedText.Cancel
                           , LocalizedText.OK
                           , 10).Launch();
      }
 
      /// <summary>
      /// True means the user chose Cancel. Any other outcome continues to the second sensor poll.
      /// </summary>
      void OnUserIsManuallyClosingDoor(bool cancelIfTrue)
      {
         if (cancelIfTrue)
         {
            mCurrentMonitor.UpdateDetails(LocalizedText.UserSelected + ": " + LocalizedText.Cancel);
            mCurrentMonitor.Finish(Constants.ConditionCodes.UserCanceled, null, true);
            AddNewTestHeader(mCurrentMonitor.Location, LocalizedText.Complete, LocalizedText.Cancelled);
            mCurrentMonitor.Finish(Constants.ConditionCodes.UserCanceled, null, true);
            ProcessActive = false;

            return;
         }

         ConfirmDoorReadsClosedWhenUserHoldingItClosed();
      }

      /// <summary>
      /// The second poll runs while the user holds the door shut, so the sensor is now expected to
      /// read closed.
      /// </summary>
      void ConfirmDoorReadsClosedWhenUserHoldingItClosed()
      {
         mCurrentMonitor.UpdateDetails(LocalizedText.PollingHardware + ": " + LocalizedText.FxDoorPlungerSensor);

         mToolReturnHardware.HardwareLayer.DoorControlInterface.SendCommandToDevice(

            new GetDoorOpenStatusCommand(mProblemAddress.Value
                                       , false
                                       , OnConfirmDoorReadsClosedWhenUserHoldingItClosedResult));
      }

      /// <summary>
      /// The reading is logged before branching. Open ends with UnexpectedDoorOpen and a reminder
      /// to hold the door. Closed moves on to cycling the latch.
      /// </summary>
      void OnConfirmDoorReadsClosedWhenUserHoldingItClosedResult(CommandResults result, bool isOpen)
      {
         if (result == CommandResults.Success)
         {
            mCurrentMonitor.UpdateDetails(LocalizedText.FxDoorPlungerSensor + ": " + (isOpen ? LocalizedText.Open : LocalizedText.Closed));

            if (isOpen)
            {
               mCurrentMonitor.Finish(Constants.ConditionCodes.UnexpectedDoorOpen, null, true);

               AddNewTestHeader(mCurrentMonitor.Location, LocalizedText.Complete, LocalizedText.FxDoorPlungerSensor + ": " + LocalizedText.Open);
               mCurrentMonitor.UpdateDetails(LocalizedText.HoldDoorClosedReminder);
               mCurrentMonitor.UpdateDetails(LocalizedText.Options + ": " + LocalizedText.Retry + ", " + LocalizedText.Troubleshoot + " " + LocalizedText.FxDoorPlungerSensor);
               
               mCurrentMonitor.Finish(Constants.ConditionCodes.UnexpectedDoorOpen, null, true);
               ProcessActive = false;
               return;
            }

            // The instructions combine a release prompt with a wait message formatted with 5
            // seconds.
            TellUserToReleaseDoorAndCycleLatch(LocalizedText.StuckLatchReleaseDoorPrompt
                                             + "  "
                                             + string.Format(LocalizedText.WaitFormattedSecondsAndThenCloseDoor, 5));
         }
         else
         {
            
            // ReplaceDetails is used here where the first poll's error branch used UpdateDetails,
            // so the details gathered on this row are overwritten by the error text.
            mCurrentMonitor.ReplaceDetails(LocalizedText.Error + ": " + LocalizedText.FxDoorPlungerSensor);

            var errorCode = result == CommandResults.Timeout
                              ? Constants.ConditionCodes.SendCommandToDeviceTimeout
                              : Constants.ConditionCodes.GeneralSendCommandToDeviceFailure;

            mCurrentMonitor.Finish(errorCode, null, true);
            AddNewTestHeader(mCurrentMonitor.Location, LocalizedText.Complete, LocalizedText.Error);
            mCurrentMonitor.Finish(errorCode, null, true);
            ProcessActive = false;
         }
      }

      /// <summary>
      /// Cycles the latch on the chosen door through FxLocker.DoorOperations and shows the given
      /// instructions. Wrong door opened, user cancel and overlay timeout are passed as the cancel
      /// reasons for the operation.
      /// </summary>
      void TellUserToReleaseDoorAndCycleLatch(string userInstructions)
      {
         mCurrentMonitor.UpdateDetails(LocalizedText.CyclingSolenoid);

         FxLocker.DoorOperations.OpenDoorAndMonitor(mDeviceInfo, mProblemAddress.Value
                                                   , userInstructions
                                                   , new List<Constants.FxDoorOperationCancelReasons>() 
                                                   { Constants.FxDoorOperationCancelReasons.WrongDoorOpened
                                                   , Constants.FxDoorOperationCancelReasons.UserCanceled
                                                   , Constants.FxDoorOperationCancelReasons.OverlayTimeout }
                                                   , OnOpenDoorAndWaitForCloseResult
                                                   , string.Empty);
      }

      /// <summary>
      /// NormalCondition leads to asking whether the door stayed closed. Any other code ends the
      /// run, and that same code finishes both the latch row and the Complete row.
      /// </summary>
      void OnOpenDoorAndWaitForCloseResult(Constants.ConditionCodes result)
      {
         if (result == Constants.ConditionCodes.NormalCondition)
         {
            mCurrentMonitor.UpdateDetails(LocalizedText.FxDoorPlungerSensor + ": " + LocalizedText.Closed);
            mCurrentMonitor.UpdateDetails(LocalizedText.UserPrompt + ": " + LocalizedText.DidDoorStayClosedPrompt);

            new DialogOverlayVM(LocalizedText.DidDoorStayClosedPrompt
                               , mDeviceInfo
                               , OnAskUserIfDoorStayedClosedResponse).Launch();
         }
         else
         {
            // DidNotOpenInTime is reported as a latch-opening error and also gets a release-door
            // reminder. Every other code is reported as a door-closing error.
            if (result == Constants.ConditionCodes.DidNotOpenInTime)
            {
               mCurrentMonitor.UpdateDetails(LocalizedText.Error + ": " + LocalizedText.Opening + " " + LocalizedText.Latch);
            }
            else
            {
               mCurrentMonitor.UpdateDetails(LocalizedText.Error + ": " + LocalizedText.Closing + " " + LocalizedText.Door);
            }

            mCurrentMonitor.Finish(result, null, true);
            AddNewTestHeader(mCurrentMonitor.Location, LocalizedText.Complete);
            
            if (result == Constants.ConditionCodes.DidNotOpenInTime)
            {
               mCurrentMonitor.UpdateDetails(LocalizedText.ReleaseDoorReminder);
            }

            mCurrentMonitor.UpdateDetails(LocalizedText.CheckPlungerFullRange);
            mCurrentMonitor.UpdateDetails(LocalizedText.Options + ": " + LocalizedText.Retry + ", " + LocalizedText.Troubleshoot + " " + LocalizedText.FxDoorPlungerSensor 
               + ", " + LocalizedText.Troubleshoot + " " + LocalizedText.Latch);
            mCurrentMonitor.Finish(result, null, true);
            ProcessActive = false;
         }
      }

      /// <summary>
      /// This final step finishes the latch row and writes a summary row. When the issue is
      /// resolved and the key flag is set, the summary reads "IssueResolved: Locking Door /
      /// CyclingSolenoid" in localized text; without the flag it omits the locking part. When not
      /// resolved, the summary reads ErrorNotCleared and both rows finish with DiagnosticIssue.
      /// </summary>
      void OnAskUserIfDoorStayedClosedResponse(bool isSuccess)
      {
         if (isSuccess)
         {
            mCurrentMonitor.UpdateDetails(LocalizedText.UserSelected + ": " + LocalizedText.IssueResolved);
         }
         else
         {
            mCurrentMonitor.UpdateDetails(LocalizedText.UserSelected + ": " + LocalizedText.FxDoorWontCloseDiagnosticsTitle);
         }

         mCurrentMonitor.Finish(isSuccess ? Constants.ConditionCodes.NormalCondition : Constants.ConditionCodes.DiagnosticIssue, null, true);
         AddNewTestHeader(Constants.ConditionLocations.FxDoorNoCloseUserResponse, LocalizedText.Complete);
            mCurrentMonitor.UpdateDetails(isSuccess ? LocalizedText.IssueResolved + ": "
                                                      + (mUserReportedUnlockedWithKey ? LocalizedText.Locking + " " + LocalizedText.Door + " / " : string.Empty)
                                                      + LocalizedText.CyclingSolenoid
                                                    : LocalizedText.ErrorNotCleared);
         mCurrentMonitor.Finish(isSuccess ? Constants.ConditionCodes.NormalCondition : Constants.ConditionCodes.DiagnosticIssue, null, true);
         ProcessActive = false;
      }



   }
}
