/*
 * Runs a bag reload as three steps handed to the base return workflow: open the bag/tag drawer and
 * wait for it to close, optionally clear the tool's NeedsRestock status, then play a
 * recheck-contents sound. Each step hands control on by calling NextTask, and a step that never
 * calls it leaves the sequence waiting. The restock step calls NextTask either right away or later
 * from OnClearStatusAnswer, once the user answers the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using DoorOps = ToolControlDevice.Hardware.ToolKiosk.FxLocker.DoorOperations;

namespace ToolControlDevice.Hardware.ToolKiosk.BagReload
{
	public class BagReloadStateManager : AbstractToolReturnWorkFlow
	{
		public BagReloadStateManager(IDeviceInfo info) : base(info) { }
		
		protected override List<Action> MakeTaskList()
		{
			return new List<Action>
			{
				OpenBagDoorAndWaitForDoorClose,
				CheckOnClearingRestockStatus,
				FinalUserFeedback
			};
		}
		
		private void OpenBagDoorAndWaitForDoorClose()
		{
			// Only the first BagTagDrawer item is used. If none is configured, the door step is
			// skipped and the workflow moves straight on.
			var bagTagDrawer = mInfo.DeviceParameters.ToolReturnSetup.FilterModuleItemsByType(
				FxModuleItemTypes.BagTagDrawer).FirstOrDefault();
			
			if (bagTagDrawer != null)
			{
				DoorOps.LedIndicateOpenDoor(mInfo, bagTagDrawer.Address, () =>
				{
					// Only these three cancel reasons are passed to OpenDoorAndMonitor.
					var errorsToMonitor = new List<FxDoorOperationCancelReasons>
					{
						FxDoorOperationCancelReasons.ClosingDoorTimeout,
						FxDoorOperationCancelReasons.OpeningDoorTimeout,
						FxDoorOperationCancelReasons.TimedOutWaitingForUserToCloseDoor
					};
					
					DoorOps.OpenDoorAndMonitor(mInfo, bagTagDrawer.Address, GUIStrings.ReloadBagsInBagDrawer, errorsToMonitor, r =>
					{
						// On a door-open timeout the user is asked to close the door, and
						// MakeUserCloseDoorThenProceed carries on from there. Any other result
						// turns off all LEDs first, then passes the result code to NextTask,
						// tagged with the bag-door location.
						if(r == ConditionCodes.ErrorDoorOpenTimeout)
							MakeUserCloseDoorThenProceed(bagTagDrawer.Address, GUIStrings.CloseDoor, r, ConditionLocations.BagReloadOpenBagDoor);
						else
						{
							DoorOps.TurnOffAllLeds(mInfo, () =>
							{
								NextTask(new ConditionInfo(r, ConditionLocations.BagReloadOpenBagDoor, null), true);
							});
						}
					});
				});
			}
			else
			{
				Log.Write("No bag/tag drawer available, moving on to next step");
				NextTask(null, true);
			}
		}

		private void CheckOnClearingRestockStatus()
		{
			ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.BagReloadCheckClearRestockStatus, mInfo, () =>
			{
				// Set when the dialog is launched, so the finally block skips NextTask and
				// OnClearStatusAnswer advances instead. If the permission or status lookup throws,
				// the finally block still calls NextTask before the handler sees the exception.
				var needToProceed = false;
				
				try
				{
					var employeePerms = mInfo.CurrentEmployeePermissionsAtDevice;
					
					// The permission array is indexed by the enum value cast to int.
					if (employeePerms[(int)Permissions.ToolToolStatusClear])
					{
						var status = DeviceStatusHelper.HasStatus(mInfo, mInfo.Device.ToolId.Value, ToolStatuses.NeedsRestock);
						
						if (status)
						{
							var currentOverlay = new DialogOverlayVM(GUIStrings.ClearRestockStatus, mInfo, OnClearStatusAnswer);
							currentOverlay.Launch();
							
							mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(
								new SoundInfo(SoundFiles.bagreload_clearing_restock_status)
							);
							
							needToProceed = true;
						}
					}
				}
				finally
				{
					if (!needToProceed)
						NextTask(null, true);
				}
			});
		}
		
		private void OnClearStatusAnswer(bool answer)
		{
			ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.BagReloadOnClearStatusAnswer, mInfo, () =>
			{
				try
				{
					// A "no" answer leaves the status unchanged. Either way, the finally block
					// advances the workflow exactly once.
					if (answer)
					{
						DeviceStatusHelper.Change(mInfo, mInfo.DeviceLocation.Id, mInfo.Device.ToolId.Value, new List<ToolStatuses> { ToolStatuses.NeedsRestock });
					}
				}
				finally
				{
					NextTask(null, true);
				}
			});
		}
		
		private void FinalUserFeedback()
		{
			mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.bagreload_recheck_contents));
			NextTask(null, true);
		}
	}
}
