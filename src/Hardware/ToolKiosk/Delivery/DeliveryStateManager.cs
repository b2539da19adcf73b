/*
 * Runs a kiosk tool-delivery session: the logged-in employee picks a destination employee, chooses
 * that employee's tools, picks a locker compartment, secures the tools behind its door, and
 * records them with the service as waiting to be received. MakeTaskList fixes the step order, and
 * each step ends by calling NextTask, with null when it completed or a ConditionInfo such as
 * UserCanceled or a timeout otherwise. The steps share state through fields. The first service
 * step fills the candidate list and the occupied compartments, the pickers set the employee, tools
 * and door, and the last service call and the receipt read them back. A door closed too quickly
 * puts the compartment and securing steps back at the front of the task list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.Printer;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlGUI.Tools.Selectors;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlDevice.Hardware.ToolKiosk.Delivery
{
  /// <summary>
  /// Workflow built on AbstractToolReturnWorkFlow whose steps are the private methods listed in
  /// MakeTaskList; it holds no data beyond the fields below, which later steps assume earlier ones
  /// have set.
  /// </summary>
  public class DeliveryStateManager : AbstractToolReturnWorkFlow
  {
    /// <summary>
    /// Cache handed to every drop-off display wrapper built in GetInfoFromService, both the
    /// personal-tool and the factory-made ones.
    /// </summary>
    private readonly ToolDisplayCache mToolDisplayCache;

    /// <summary>
    /// Tools in process that the current employee may deliver here, each paired with the display
    /// object shown in the pickers; set only by GetInfoFromService and never null after it
    /// completes, since the no-candidates branch assigns an empty list.
    /// </summary>
    private List<(WcfToolInProcess inProcess, IDropOffToolDisplay displayTool)> mDeliveryCandidates;
    /// <summary>
    /// Distinct compartment addresses already holding a tool in process at this location;
    /// SelectDeliveryCompartment makes these doors unselectable.
    /// </summary>
    private List<int> mCompartmentsNotAvailable;
    /// <summary>
    /// Destination employee chosen in SelectDeliverToEmployee; its Id is a DestEmpId taken from a
    /// candidate group, so later filters on DestEmpId match at least one candidate.
    /// </summary>
    private IScreenObject mSelectedEmployee;
    /// <summary>
    /// Tools chosen in SelectDeliveryTools; RequestWaitingToBeReceivedToolUpdates writes
    /// InProcessId onto these same objects before sending them.
    /// </summary>
    List<IDropOffToolDisplay> mSelectedTools;
    /// <summary>
    /// Door address chosen in SelectDeliveryCompartment, or -1 when the picker returned no address.
    /// </summary>
    private int mCompartmentAddress;


    /// <summary>
    /// Only stores the cache; the base class keeps the device info used as mInfo throughout.
    /// </summary>
    public DeliveryStateManager(IDeviceInfo info, ToolDisplayCache toolDisplayCache) : base(info)
    {
      mToolDisplayCache = toolDisplayCache;
    }

    /// <summary>
    /// Order matters: each step reads fields set by the steps before it, e.g. SelectDeliveryTools
    /// filters by mSelectedEmployee and SecureTool opens mCompartmentAddress.
    /// </summary>
    protected override List<Action> MakeTaskList()
    {
      return new List<Action>
             {
               GetInfoFromService,
               SelectDeliverToEmployee,
               SelectDeliveryTools,
               SelectDeliveryCompartment,
               SecureTool,
               RequestWaitingToBeReceivedToolUpdates,
               FinalUserFeedback
             };
    }

    /// <summary>
    /// Loads the two lists every later step relies on, showing a Downloading wait screen while the
    /// service is queried.
    /// </summary>
    private void GetInfoFromService()
    {
      new PleaseWaitVM(() =>
                       {
                         // The wrapped operation fills mCompartmentsNotAvailable and
                         // mDeliveryCandidates; the last callback given to PleaseWaitVM reports
                         // TimeOutOccurredNoneResponsed at Delivery_ScaWrapperCall instead.
                         ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.Delivery_ScaWrapperCall,
                                                                        () =>
                                                                        {
                                                                          var service = mInfo.ServiceInterface;
                                                                          // Tools in process whose location or destination
                                                                          // location is this device's location, used both for
                                                                          // occupied compartments and as a gate for the second
                                                                          // query.
                                                                          var tipsTd =
                                                                            service.ToolsInProcessFilterByLocationIdOrDestLocationId(
                                                                              mInfo.DeviceLocation.Id);
                                                                          // Any tool with a compartment set counts as
                                                                          // occupying it, whatever its state; Distinct keeps
                                                                          // one entry per address, e.g. tools in compartments
                                                                          // 4, 4 and 7 give [4, 7].
                                                                          mCompartmentsNotAvailable =
                                                                            (from tip in tipsTd
                                                                             where tip.Compartment.HasValue
                                                                             select tip.Compartment.Value)
                                                                            .Distinct().ToList();

                                                                          // The second, destination-only query runs only if at
                                                                          // least one tool from the first query has both a
                                                                          // destination employee and a destination location;
                                                                          // otherwise the candidate list is simply empty.
                                                                          if (tipsTd.Any(tip => tip.DestEmpId != null && tip.DestLocationId != null))
                                                                          {
                                                                            // Keeps tools that have a destination employee, are
                                                                            // not yet in a compartment, and name the logged-in
                                                                            // employee as responsible, so each employee sees
                                                                            // only the tools they carry.
                                                                            mDeliveryCandidates =
                                                                              service
                                                                                .ToolsInProcessFilterByDestLocationId(
                                                                                  mInfo.DeviceLocation.Id)
                                                                                .Where(tip => tip.inProcess.DestEmpId !=
                                                                                              null //Ensure there is a destination employee
                                                                                              &&
                                                                                              tip.inProcess
                                                                                                .Compartment ==
                                                                                              null //The tool is not yet waiting in a compartment
                                                                                              && tip.inProcess
                                                                                                .RespEmpId ==
                                                                                              mInfo.CurrentEmployee
                                                                                                .Id //The current employee is responsible for the tool
                                                                                       )
                                                                                .Select(x =>
                                                                                        {
                                                                                          // A null displayTool means the entry is a personal
                                                                                          // tool, so it is wrapped from personalTool in
                                                                                          // DropOffPersonalTool; other tools get their
                                                                                          // drop-off display from ToolDisplayFactory. Both are
                                                                                          // cast to IDropOffToolDisplay so the tuple list has
                                                                                          // one element type.
                                                                                          return x.displayTool == null
                                                                                            ? (inProcess: x.inProcess,
                                                                                                displayTool:
                                                                                                (IDropOffToolDisplay)
                                                                                                new
                                                                                                  DropOffPersonalTool(
                                                                                                      x.personalTool,
                                                                                                      mToolDisplayCache))
                                                                                            : (x.inProcess,
                                                                                                ToolDisplayFactory
                                                                                                  .CreateDropOffToolDisplay(
                                                                                                    x.displayTool,
                                                                                                    mToolDisplayCache));

                                                                                        })
                                                                                .ToList();
                                                                            return;
                                                                          }
                                                                          else
                                                                          {
                                                                            // An empty list rather than null keeps the Count and
                                                                            // GroupBy calls in the next step working and lets
                                                                            // the picker show its no-tools text.
                                                                            mDeliveryCandidates =
                                                                              new List<(WcfToolInProcess inProcess,
                                                                                IDropOffToolDisplay displayTool)>(0);
                                                                            return;
                                                                          }
                                                                        }, true);
                         // Reached only if the service call above did not throw (it rethrows); a
                         // failure goes to the error path below, the only place this step reports
                         // a condition.
                         NextTask(null);
                       },
                       GUIStrings.Downloading,
                       mInfo,
                       ConditionLocations.Delivery_ScaWrapperCall, null, false,
                       () => { NextTask(new ConditionInfo(ConditionCodes.TimeOutOccurredNoneResponsed, ConditionLocations.Delivery_ScaWrapperCall, null)); }).Launch();
    }

    /// <summary>
    /// Shows one selectable entry per destination employee and announces the prompt; picking one
    /// advances, closing with nothing picked cancels the session.
    /// </summary>
    private void SelectDeliverToEmployee()
    {
      ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Delivery_PromptEmp, mInfo,
                                                    () =>
                                                    {
                                                      var actionTitle = GUIStrings.SelectEmployeeForToolDelivery;
                                                      new MultiItemSelectVM(mInfo, actionTitle,
                                                                            mDeliveryCandidates.GroupBy(tip =>
                                                                                                          tip.inProcess
                                                                                                             .DestEmpId)
                                                                                               .Select(grp =>
                                                                                                       {
                                                                                                         // Grouping is by DestEmpId, which the candidate
                                                                                                         // filter guarantees is non-null, so .Value cannot
                                                                                                         // fail; the entry's text lists that employee's tools
                                                                                                         // via GetEmployeeStringWithTools.
                                                                                                         return new
                                                                                                           SelectableScreenObject(
                                                                                                             grp.First()
                                                                                                                .inProcess
                                                                                                                .DestEmpId
                                                                                                                .Value,
                                                                                                             GetEmployeeStringWithTools(
                                                                                                               grp));
                                                                                                       }),
                                                                            (items) =>
                                                                            {
                                                                              // The null-conditional makes a null list compare as
                                                                              // not greater than zero, so both null and empty
                                                                              // results take the UserCanceled branch; only the
                                                                              // first item is used.
                                                                              if (items?.Count > 0)
                                                                              {
                                                                                mSelectedEmployee = items[0];
                                                                                Common.Log.Write(
                                                                                  $"User selected {mSelectedEmployee.Id}/{mSelectedEmployee.DisplayName}");
                                                                                NextTask(null);
                                                                              }
                                                                              else
                                                                              {
                                                                                Common.Log.Write("User canceled selection");
                                                                                NextTask(new ConditionInfo(
                                                                                  ConditionCodes.UserCanceled,
                                                                                  ConditionLocations
                                                                                    .Delivery_PromptEmp));
                                                                              }
                                                                            }, true, false, false, 3, 2, false,
                                                                            GUIStrings.NoToolsAvaliableForDelivery,
                                                                            System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Top)
                                                        .Launch();
                                                      // Plays the drawer-selected sound with spoken text:
                                                      // NoneAvailable when there are no candidates,
                                                      // otherwise the same title shown on screen.
                                                      mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(
                                                                                                                 SoundFiles.NonNumberedDrawerShelfSelected,
                                                                                                                 mDeliveryCandidates.Count == 0
                                                                                                                   ? GUIStrings.NoneAvailable
                                                                                                                   : actionTitle));
                                                    });
    }

    /// <summary>
    /// Builds the picker text for one employee group: display name, a blank line, then at most five
    /// tools as "PrimaryGridData / ToolDescriptionString" separated by ",\n". With seven tools,
    /// five lines are listed and "+2" followed by the Tools text is appended.
    /// </summary>
    private string GetEmployeeStringWithTools(IGrouping<int?, (WcfToolInProcess inProcess, IDropOffToolDisplay dropTool)> grp)
    {
      int maxDisplay = 5;
      // Every item in a group shares the same DestEmpId, so the first item's DestEmpDisplayName
      // names the group.
      StringBuilder sb = new StringBuilder(grp.First().inProcess.DestEmpDisplayName + "\n\n");
      var toolStrings = new List<string>();
      // Deconstruction is by position, so the second tuple element is the display tool even though
      // the parameter type calls it dropTool.
      foreach (var (_, displayTool) in grp)
      {
        var r = displayTool;
        toolStrings.Add(r.PrimaryGridData + " / " + r.ToolDescriptionString);
      }

      sb.Append(String.Join(",\n", toolStrings.Take(maxDisplay)));
      // The overflow line appears only when the count exceeds five; exactly five tools give no
      // suffix.
      if (toolStrings.Count > maxDisplay)
      {
        sb.Append($"\n+{toolStrings.Count - maxDisplay} {GUIStrings.Tools}");
      }

      return sb.ToString();
    }

    /// <summary>
    /// Lets the user choose which of the selected employee's tools to deliver; an empty or null
    /// choice cancels.
    /// </summary>
    private void SelectDeliveryTools()
    {
      // Candidates for the chosen employee only, sorted by PrimaryGridData so the list order is
      // stable and readable.
      var toSelectFrom = mDeliveryCandidates
                         .Where(tip => tip.inProcess.DestEmpId == mSelectedEmployee.Id).Select(tip => tip.displayTool)
                         .OrderBy(dropTool => dropTool.PrimaryGridData).ToList();
      ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Delivery_PromptTools, mInfo,
                                                    () =>
                                                    {
                                                      // First() is safe here because the employee was
                                                      // built from a group of these same candidates, so at
                                                      // least one matches; its DestEmpDisplayName supplies
                                                      // the header name.
                                                      new ToolDeliverySelectVM(mInfo, toSelectFrom, true,
                                                                               new SelectableScreenObject(mSelectedEmployee.Id,
                                                                                                          mDeliveryCandidates.Where(x => x.inProcess.DestEmpId == mSelectedEmployee.Id).First().inProcess.DestEmpDisplayName),
                                                                               (t) =>
                                                                               {
                                                                                 // mSelectedTools is assigned even when null, but a
                                                                                 // null or empty result then ends the step with
                                                                                 // UserCanceled, so later steps only run with a
                                                                                 // non-empty selection.
                                                                                 var delTools = t?.Count() ?? 0;
                                                                                 Common.Log.Write($"User selected {delTools} tools");
                                                                                 mSelectedTools = t;
                                                                                 NextTask(delTools != 0
                                                                                            ? null
                                                                                            : new ConditionInfo(
                                                                                            ConditionCodes.UserCanceled,
                                                                                            ConditionLocations
                                                                                              .Delivery_PromptTools));
                                                                               }).Launch();
                                                    });
    }

    /// <summary>
    /// Lights the doors the user may choose and then shows the door picker; a null pick becomes -1
    /// and cancels.
    /// </summary>
    private void SelectDeliveryCompartment()
    {
      // Since && binds tighter than ||, a door is excluded if it is a non-delivery item type with
      // address above zero, or if it already holds a tool in process; a non-delivery item at
      // address 0 is excluded only when occupied.
      var notSelectableAddresses = mInfo.DeviceParameters.ToolReturnSetup.GetListOfModuleItems()
                                        .Where(item =>
                                                 !item.ItemType.IsDeliveryCandidate() && item.Address > 0 ||
                                                 mCompartmentsNotAvailable.Contains(item.Address))
                                        .Select(item => item.Address).ToList();
      // The picker is launched from the callback, after the available doors have been indicated,
      // and gets the same exclusion list so LEDs and picker agree.
      DoorOperations.LedIndicateAvailableDoors(mInfo, notSelectableAddresses,
                                               () =>
                                               {
                                                 new FxDoorPickerVM(mInfo,
                                                                    (selectedDoorAddress) =>
                                                                    {
                                                                      Common.Log.Write(
                                                                        $"selected door address: {selectedDoorAddress}");
                                                                      // -1 marks no selection so the field stays an int;
                                                                      // the check below turns it into UserCanceled at
                                                                      // Delivery_ChooseCompartment.
                                                                      mCompartmentAddress = selectedDoorAddress ?? -1;
                                                                      NextTask(mCompartmentAddress != -1
                                                                                 ? null
                                                                                 : new ConditionInfo(
                                                                                 ConditionCodes.UserCanceled,
                                                                                 ConditionLocations
                                                                                   .Delivery_ChooseCompartment));
                                                                    },
                                                                    GUIStrings.Select + ": " + GUIStrings
                                                                                  .DeliveryCompartment,
                                                                    true, notSelectableAddresses).Launch();
                                               });
    }

    /// <summary>
    /// Lights and opens the chosen door, then reacts to how the door operation ended, using the
    /// listed cancel reasons as the ones the monitor may report.
    /// </summary>
    private void SecureTool()
    {
      DoorOperations.LedIndicateOpenDoor(mInfo, mCompartmentAddress,
                                         () =>
                                         {
                                           // The result code r drives three paths: retry after a
                                           // too-quick close, cancel after closing, or pass the
                                           // code straight on.
                                           DoorOperations.OpenDoorAndMonitor(mInfo, mCompartmentAddress,
                                                                             GUIStrings.SecureToolToDeliver,
                                                                             new List<FxDoorOperationCancelReasons>
                                                                             {
                                                                               FxDoorOperationCancelReasons.UserCanceled,
                                                                               FxDoorOperationCancelReasons
                                                                                 .DoorConflicted,
                                                                               FxDoorOperationCancelReasons
                                                                                 .DoorOpenedWithoutUser,
                                                                               FxDoorOperationCancelReasons.DoorClosedTooQuickly
                                                                             },
                                                                             (r) =>
                                                                             {
                                                                               if (r == ConditionCodes
                                                                                     .DoorClosedTooQuickly)
                                                                               {
                                                                                 // Inserting at 0 then 1 puts
                                                                                 // SelectDeliveryCompartment ahead of SecureTool at
                                                                                 // the front of the list from GetCurrentTaskList, so
                                                                                 // after the door is closed the user picks a
                                                                                 // compartment and secures the tools again.
                                                                                 var tasks = GetCurrentTaskList();
                                                                                 tasks.Insert(0,
                                                                                              SelectDeliveryCompartment);
                                                                                 tasks.Insert(1, SecureTool);
                                                                                 AlterTaskList(tasks);
                                                                                 // The door must be shut before the workflow
                                                                                 // continues; StandardSuccess is passed so the
                                                                                 // re-queued steps run rather than ending the
                                                                                 // session.
                                                                                 MakeUserCloseDoorThenProceed(
                                                                                   mCompartmentAddress,
                                                                                   GUIStrings.CloseDoor,
                                                                                   ConditionCodes.StandardSuccess,
                                                                                   ConditionLocations.Return_SecureTool_DoorClosedTooQuickly);
                                                                                 return;
                                                                               }
                                                                               else if (r == ConditionCodes.UserCanceled)
                                                                               {
                                                                                 // On cancel the user still has to close the opened
                                                                                 // door, and UserCanceled is what is passed on once
                                                                                 // they do.
                                                                                 MakeUserCloseDoorThenProceed(
                                                                                   mCompartmentAddress,
                                                                                   GUIStrings.CloseDoor,
                                                                                   ConditionCodes.UserCanceled,
                                                                                   ConditionLocations
                                                                                     .Return_SecureTool_UserCanceled);
                                                                                 return;
                                                                               }

                                                                               // Every other code is wrapped with the
                                                                               // Return_SecureTool_UserCanceled location and handed
                                                                               // to NextTask as is.
                                                                               NextTask(new ConditionInfo(r,
                                                                                 ConditionLocations
                                                                                   .Return_SecureTool_UserCanceled));
                                                                             });
                                         });
    }

    /// <summary>
    /// Records the secured tools with the service as waiting in the chosen compartment for the
    /// chosen employee, under a Downloading wait screen with the same timeout reporting as the
    /// first step.
    /// </summary>
    private void RequestWaitingToBeReceivedToolUpdates()
    {
      new PleaseWaitVM(() =>
                       {
                         ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.ToolReturn_ScaWrapperCall,
                                                                        () =>
                                                                        {
                                                                          // Each selected display object gets the in-process
                                                                          // id of its candidate, since only those ids are sent
                                                                          // to the service.
                                                                          foreach (var selected in mSelectedTools)
                                                                          {
                                                                            // Matching uses IsPersonalTool together with ItemId,
                                                                            // so a personal and a non-personal tool with the
                                                                            // same ItemId are kept apart; First throws if no
                                                                            // candidate matches, which cannot happen for tools
                                                                            // picked from mDeliveryCandidates.
                                                                            var match = mDeliveryCandidates.First(c =>
                                                                                                                    c
                                                                                                                      .displayTool
                                                                                                                      .IsPersonalTool ==
                                                                                                                    selected.IsPersonalTool &&
                                                                                                                    c
                                                                                                                      .displayTool
                                                                                                                      .ItemId ==
                                                                                                                    selected.ItemId);
                                                                            selected.InProcessId =
                                                                              match.inProcess.Id;
                                                                          }

                                                                          // InProcessId.Value is safe because the loop above
                                                                          // set it for every selected tool.
                                                                          mInfo.ServiceInterface
                                                                               .ToolsWaitingToBeReceived(
                                                                                 mCompartmentAddress,
                                                                                 mSelectedEmployee.Id,
                                                                                 mSelectedTools
                                                                                   .Select(u =>
                                                                                             u.InProcessId.Value)
                                                                                   .ToList());
                                                                          // NextTask is called inside the wrapped operation,
                                                                          // after the service call returns.
                                                                          NextTask(null);
                                                                        }, true);
                       },
                       GUIStrings.Downloading,
                       mInfo,
                       ConditionLocations.ToolReturn_ScaWrapperCall, null, false,
                       () =>
                       {
                         NextTask(new ConditionInfo(ConditionCodes.TimeOutOccurredNoneResponsed,
                                                    ConditionLocations.ToolReturn_ScaWrapperCall));
                       }).Launch();

    }

    /// <summary>
    /// Shows the session summary for the delivered tools, offering a print action only when a
    /// supported printer is present.
    /// </summary>
    private void FinalUserFeedback()
    {
      ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Delivery_FinalMsg,
                                              mInfo,
                                              () =>
                                              {

                                                // Stays null when printing is unsupported, so the
                                                // summary gets no print action.
                                                Action decimalSubmissionAction = null;
                                                if (ReceiptMaker.IsPrintSupported(mInfo.Printers, out var _))
                                                {
                                                  decimalSubmissionAction = PrintDeliveryReceipt;
                                                }

                                                SessionSummaryFactory
                                                  .CreateToolDeliverySessionSumaryVM(mSelectedTools, mInfo,
                                                                             decimalSubmissionAction,
                                                                                     10)
                                                  .Launch();

                                              });
      // Called after the handler returns, so this last step always reports success.
      NextTask(null);
    }

    /// <summary>
    /// Prints a receipt for the tools delivered in this session.
    /// </summary>
    private void PrintDeliveryReceipt()
    {
      ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Delivery_PrintReceipt,
                                              mInfo,
                                              () =>
                                              {
                                                // The UTC time is converted to local time for both
                                                // the date and the time so the header shows the
                                                // kiosk's local clock.
                                                var now = DateTime.UtcNow;
                                                // The header names the delivering employee, the
                                                // local date, time and location, and how many items
                                                // went to the destination employee, e.g. "3 items
                                                // delivered for" followed by that employee's name.
                                                var headerLines = new List<string>
                                                                  {
                                                                    "Delivery receipt for " + mInfo.CurrentEmployee.DisplayName,
                                                                    now.ToLocalTime().ToShortDateString() + " " +
                                                                    now.ToLocalTime().ToShortTimeString() + " at " +
                                                                    mInfo.DeviceLocation.Name,
                                                                    $"{mSelectedTools.Count} items delivered for {mSelectedEmployee.DisplayName}"
                                                                  };
                                                // The tool lines come from mSelectedTools, the same
                                                // list counted in the header.
                                                ReceiptMaker.PrintToolDetailsReceipt(mInfo, headerLines, mSelectedTools);
                                              });
    }
  }
}
