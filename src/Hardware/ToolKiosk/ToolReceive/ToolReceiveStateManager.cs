/*
 * Runs the kiosk flow in which the signed-in employee collects tools waiting for them in locker
 * compartments at this location. The base class runs the steps from MakeTaskList in order, and
 * each step hands control on by calling NextTask; a ConditionInfo reports a cancel or an empty
 * result, and null means success. Steps share state through fields: the service candidates feed
 * the selection screen, and the selected compartments drive the door opening, the ReceiveTools
 * call and the summary and receipt. So mSelectedTools must be set before any later step runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI;
using ToolControlGUI.Printer;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.ToolKiosk.ToolReceive
{
	/// <summary>
	/// Its steps must call NextTask exactly once on each path, or the flow stalls.
	/// </summary>
	public class ToolReceiveStateManager : AbstractToolReturnWorkFlow
	{
		#region constructor

		private readonly ToolDisplayCache mToolDisplayCache;

		public ToolReceiveStateManager(IDeviceInfo info, ToolDisplayCache toolDisplayCache)
			: base(info)
		{
			mToolDisplayCache = toolDisplayCache;
		}
		#endregion

		/// <summary>
		/// The main list used to create the work flow.
		/// </summary>
		/// <returns>The list of delegates representing work flow tasks.</returns>
		protected override List<Action> MakeTaskList()
		{
			// this is what controls the work tasks and should be the only thing that does
			return new List<Action>
			{
				// the big pieces
				GetInfoFromService,
				SelectCompartmentToolsToReceive,
				GrantAccessToToolsAndWaitForDoorClose,
				RequestReceiveToolUpdates,
				FinalUserFeedback,
			};
		}

		private List<CompartmentToolDisplay> mToolReceiveCandidates;
		private void GetInfoFromService()
		{
			new PleaseWaitVM(() =>
			{
				ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.ToolReceive, () =>
				{
					// Keeps only entries bound for the current employee that have a compartment,
					// and groups them into one display per compartment, split into tools (Item2)
					// and personal tools (Item3). For example, two entries in compartment 4 and
					// one in compartment 2 give two displays, with 2 listed first.
					mToolReceiveCandidates = mInfo.ServiceInterface.ToolsInProcessWithToolFilterByLocationId(mInfo.DeviceLocation.Id)
						.Where(tip => tip.Item1.DestEmpId == mInfo.CurrentEmployee.Id && tip.Item1.Compartment.HasValue)
						.GroupBy(tip => tip.Item1.Compartment)
						.Select(tip => new CompartmentToolDisplay(tip.Key.Value,
							tip.Where(t => t.Item2 != null).Select(t => (t.Item1, t.Item2)).ToList(),
							tip.Where(t => t.Item3 != null).Select(t => (t.Item1, t.Item3)).ToList()))
						.OrderBy(c => c.Compartment)
						.ToList();
				}, true);

				// Reached only if the service call above did not throw; a failure is shown by the
				// please-wait, whose error callback ends the flow.
				NextTask(null, true);
			}, LocalizedText.GUIStrings.Downloading, mInfo, ConditionLocations.ToolReceive, null, false,
				() => NextTask(new ConditionInfo(ConditionCodes.UserCanceled, ConditionLocations.ToolReceive), true)).Launch();
		}

		private void SelectCompartmentToolsToReceive()
		{
			ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.ToolSelect, mInfo, () =>
			{
				new CompartmentToolSelectVM(mToolReceiveCandidates, mInfo,
					t =>
					{
						mSelectedTools = t;
						// A null selection counts as zero, so cancelling and choosing nothing both
						// end in the NoResult branch below.
						var toolCount = t?.Count() ?? 0;
						Log.Write($"User selected {toolCount} tools");

						NextTask(toolCount == 0 ? new ConditionInfo(ConditionCodes.NoResult, ConditionLocations.ToolSelect) : null, true);
					}, true).Launch();
			}, null);
		}

		private List<CompartmentToolDisplay> mSelectedTools;
		private void GrantAccessToToolsAndWaitForDoorClose()
		{
			var userAlertBrush =
				(Color)Application.Current.FindResource("StdAlertColor");
			_ = (Color)Application.Current.FindResource("StdWarningColor");
			var okayColor =
				(Color)Application.Current.FindResource("StdOkayColor");

			// Both halves of each brush get the same colour, so a door shows one solid colour: the
			// okay colour when closed, the alert colour when open.
			var doorClosedBrush = FxLockerVM.GetBrush((okayColor, okayColor));
			var doorOpenBrush = FxLockerVM.GetBrush((userAlertBrush, userAlertBrush));

			// Compartment numbers are used directly as door addresses.
			var doorAddresses = mSelectedTools.Select(t => t.Compartment).ToList();

			// All selected doors blink red first; they are opened only in the completion callback,
			// after the LEDs are set.
			DoorOperations.SetLeds(mInfo, doorAddresses, LedStatesDralaNix.RedFastBlink, LedStatesDralaNix.RedFastBlink, () =>
			{
				DoorOperations.OpenDoorsAndMonitor(mInfo,
					doorAddresses, LocalizedText.GUIStrings.CollectToolsAndCloseAllDoors,
					(update, doorHighlighter) =>
					{
						// before looking for "TaskSuccessful", we have to put leds back on the doors...
						var openDoors = update.OpenDoors;

						// Returning true keeps monitoring and false stops it, so every path that
						// calls NextTask returns false.
						if (openDoors != null)
						{
							// The event makes the per-door LED updates run one at a time: each
							// SetLeds must report completion before the next door is handled.
							using (var resetEvent = new System.Threading.ManualResetEvent(false))
							{
								doorAddresses.ForEach(door =>
								{
									var colorIndicator = doorOpenBrush;
									var led1State = LedStatesDralaNix.RedFastBlink;
									var led2State = LedStatesDralaNix.RedFastBlink;
									// Within this null-checked block, false means the door is not
									// in the open list, so it is shown closed with green LEDs;
									// open doors stay red and blinking.
									if (openDoors?.Contains(door) == false)
									{
										colorIndicator = doorClosedBrush;
										led1State = LedStatesDralaNix.GreenSolid;
										led2State = LedStatesDralaNix.GreenSolid;
									}

									doorHighlighter.SetDoorBackgroundBrush(door, colorIndicator);
									DoorOperations.SetLeds(mInfo, door, led1State, led2State, () => { resetEvent.Set(); });
									resetEvent.WaitOne();
									// This re-arms the event so the next door's WaitOne blocks
									// until its own SetLeds completes.
									resetEvent.Reset();
								});
							}
						}



						// A user-reported error is checked before success, so a cancel or timeout
						// wins even in an update that also reports success.
						if (update.UserReportedError != FxDoorOperationCancelReasons.None)
						{
							// user canceled
							NextTask(new ConditionInfo(update.UserReportedCondition, ConditionLocations.ToolReceiveUserCanceled), true);
							return false;
						}

						if (update.TaskSuccessful)

						{
							// user complete
							NextTask(null, true);
							return false;
						}

						return true; // yup; monitor more doors
					},
					selectableErrors: new List<FxDoorOperationCancelReasons>
						{ FxDoorOperationCancelReasons.UserCanceled, FxDoorOperationCancelReasons.Timeout }
				);
			}, LedStatesDralaNix.Off, LedStatesDralaNix.Off);
		}

		/// <summary>
		/// Sends the ids of every tool and personal tool in the selected compartments to the
		/// service in one call.
		/// </summary>
		private void RequestReceiveToolUpdates()
		{
			new PleaseWaitVM(() =>
			{
				ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.ToolReceiveUpdates, () =>
				{

					//Call ReceiveTools(List.<tool>, List.<personalTool>)
					mInfo.ServiceInterface.ReceiveTools(
						mSelectedTools.SelectMany(t => t.GetTools()).Select(t => t.Tool.ID).ToList(),
						mSelectedTools.SelectMany(t => t.GetPersonalTools()).Select(t => t.Id).ToList());

					// This is inside the wrapped lambda, so the flow advances only after
					// ReceiveTools returns.
					NextTask(null, true);
				}, true);
			}, LocalizedText.GUIStrings.Downloading, mInfo, ConditionLocations.ToolReceiveUpdates).Launch();
		}

		private List<IDropOffToolDisplay> mToolDetailsForReceipt;
		private void FinalUserFeedback()
		{
			ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ToolReceivePickupDetails, mInfo, () =>
			{
				var toolList = new List<WcfToolDisplay>();
				var personalToolList = new List<WcfPersonalTool>();
				foreach (var compartment in mSelectedTools)
				{
					toolList.AddRange(compartment.GetTools());
					personalToolList.AddRange(compartment.GetPersonalTools());
				}

				Action printTransactionSummary = null;

				// Receipt details are built only when a printer supports receipts; otherwise
				// printTransactionSummary stays null and the summary gets no print action.
				if (ReceiptMaker.IsPrintSupported(mInfo.Printers, out string notSupportedReason))
				{
					//If print is supported convert compartment tools to dropoff tools
					mToolDetailsForReceipt = mSelectedTools.SelectMany(mst => mst.GetReceiptDetailsList(mToolDisplayCache)).ToList();

					printTransactionSummary = new Action(() =>
					{
						// The count includes both kinds; three tools and two personal tools print
						// as "5 items received".
						ToolReceivePrintReceipt(toolList.Count + personalToolList.Count);
					});
				}

				SessionSummaryFactory.CreateToolReceiptSessionSumaryVM(toolList, mInfo, personalToolList.Count, printTransactionSummary, 10).Launch();
			}, null);

			// Advances the flow once the handler returns, whether or not printing is offered.
			NextTask(null, true);
		}

		/// <summary>
		/// Calls header/list/footer version of Receipt Maker.
		/// </summary>
		/// <param name="itemCount">Number of items received.</param>
		private void ToolReceivePrintReceipt(int itemCount)
		{
			ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ToolReceivePrintReceipt, mInfo, () =>
			{
				// One UTC timestamp is captured and converted to local time for both the date and
				// the time, so the two parts of the header agree.
				var timeStamp = DateTime.UtcNow;

				var headerLines = new List<string>
				{
					$"Tool received receipt for {mInfo.CurrentEmployee.DisplayName}",
					$"{timeStamp.ToLocalTime().ToShortDateString()} {timeStamp.ToLocalTime().ToShortTimeString()} at {mInfo.DeviceLocation.Name}",
					$"{itemCount} items received"
				};

				// This depends on mToolDetailsForReceipt having been filled in FinalUserFeedback
				// before the print action was created.
				ReceiptMaker.PrintToolDetailsReceipt(mInfo, headerLines, mToolDetailsForReceipt);
			}, null);
		}
	}
}
