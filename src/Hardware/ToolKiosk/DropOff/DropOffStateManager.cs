/*
 * Runs a kiosk tool drop-off as a chain of step methods, each of which ends by calling NextTask
 * with null to carry on or with a ConditionInfo to stop or cancel. The first steps load candidate
 * tools and in-process records, let the user pick tools and then pick a door. The chosen door's
 * module item type decides which of two step lists is swapped in with AlterTaskList: a drop-chute
 * path that scans the tag inside the chute and cycles the chute doors, or a compartment path that
 * asks for an external tag scan. Both paths finish by sending the drop-off to the service and
 * showing a session summary. Fields carry state between steps: the selection, door address,
 * scanned tag, event time and any drop-chute error the user chose to report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.ToolKiosk.DropChute;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.Printer;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.DropOff
{
    public class DropOffStateManager : AbstractToolReturnWorkFlow
    {
        private readonly ToolDisplayCache mToolDisplayCache;
        private readonly WcfDropOffDeviceLogInInfo mCurrentLoggedInInfo;
        private readonly WcfEmployee mTargetEmployee;

        /// <summary>
        /// Filled by GetInfoFromService and handed to the tool selection screen; holds fleet tools
        /// and, for self drop-off, personal tools.
        /// </summary>
        private List<IDropOffToolDisplay> mDropOffToolCandidates;
        /// <summary>
        /// In-process records at or headed to this location; SelectDropOffCompartment uses their
        /// compartments to block occupied doors.
        /// </summary>
        private List<WcfToolInProcess> mToolsInProcess;
        private List<IDropOffToolDisplay> mSelectedTools;
        /// <summary>
        /// Set once the door is chosen; it picks the step list and changes the prompts, the allowed
        /// cancel reasons and where the drop-off is recorded.
        /// </summary>
        private bool mIsDropChute;
        private int mCompartmentAddress;
        /// <summary>
        /// Either typed by the user in ExternalTagScan or read by the chute scanner; null after a
        /// failed chute scan. Sent to the service with the drop-off.
        /// </summary>
        private string mScannedTag;
        /// <summary>
        /// Non-null only when the user answered a chute failure with report error; it makes
        /// CloseDropChute skip and becomes the final condition in FinalUserFeedback.
        /// </summary>
        private ConditionInfo mDropChuteErrorInfo;
        /// <summary>
        /// Stamped when updates are built so the status changes and the printed receipt share one
        /// time.
        /// </summary>
        private DateTime mEventTime;
        /// <summary>
        /// Records returned by the drop-off call; PrintDropOffReceipt reads them to fill in each
        /// tool's in-process id.
        /// </summary>
        private List<WcfToolInProcess> mUpdatedToolsInProcess;

        public DropOffStateManager(IDeviceInfo info, ToolDisplayCache toolDisplayCache, WcfDropOffDeviceLogInInfo currentLoggedInInfo, WcfEmployee targetEmployee)
            : base(info)
        {
            this.mToolDisplayCache = toolDisplayCache;
            this.mCurrentLoggedInInfo = currentLoggedInInfo;
            this.mTargetEmployee = targetEmployee;
        }

        /// <summary>
        /// Only the opening steps; the rest of the run is swapped in by SelectDropOffCompartment
        /// once the door type is known.
        /// </summary>
        protected override List<Action> MakeTaskList()
        {
            return new List<Action>()
            {
                this.GetInfoFromService,
                this.SelectDropOffTools,
                this.SelectDropOffCompartment
            };
        }

        /// <summary>
        /// In the chute path the tool is placed before the scan, since the scanner reads the tag
        /// inside the chute; the chute doors then open and close to take the tool.
        /// </summary>
        private List<Action> GetDropChuteActions()
        {
            return new List<Action>()
            {
                this.ObtainTagFromDrawer,
                this.SecureTool,
                this.DropChuteTagScan,
                this.OpenDropChute,
                this.CloseDropChute,
                this.RequestDroppedOffToolUpdates,
                this.FinalUserFeedback
            };
        }

        /// <summary>
        /// In the compartment path the tag is scanned by hand before the door opens, and
        /// ExternalTagScan only continues after ValidateTag succeeds.
        /// </summary>
        private List<Action> GetNonDropChuteActions()
        {
            return new List<Action>()
            {
                this.ObtainTagFromDrawer,
                this.ExternalTagScan,
                this.SecureTool,
                this.RequestDroppedOffToolUpdates,
                this.FinalUserFeedback
            };
        }

        /// <summary>
        /// NextTask runs inside the wait action after the service call; if the load fails, the
        /// failure action stops with Stay_On_Page.
        /// </summary>
        private void GetInfoFromService() => new PleaseWaitVM(() =>
        {
            ServiceOperationWrapper.TryServiceOp_Exception(this.mInfo, ConditionLocations.Drop_Off_State_Manager_Get_Info_From_Service, () =>
            {
                IDropOffDeviceService serviceInterface = this.mInfo.ServiceInterface;
                this.mDropOffToolCandidates = this.GetDropOffToolCandidates(serviceInterface);
                Log.Write($"Loaded {this.mDropOffToolCandidates?.Count() ?? 0} Drop Off Tool Candidates");
                this.mToolsInProcess = serviceInterface.ToolsInProcessFilterByLocationIdOrDestLocationId(this.mInfo.DeviceLocation.Id);
                Log.Write($"Loaded {this.mToolsInProcess?.Count() ?? 0} drop off Tools In Process");
            }, true);
            this.NextTask(null, true);
        }, GUIStrings.Downloading, this.mInfo, ConditionLocations.Drop_Off_State_Manager_Get_Info_From_Service, null, false, () => this.NextTask(new ConditionInfo(ConditionCodes.Stay_On_Page, ConditionLocations.Drop_Off_State_Manager_Get_Info_From_Service, null), true))
            .Launch();

        private void SelectDropOffTools()
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Drop_Off_State_Manager_Select_Drop_Off_Tools, this.mInfo, () => new ToolDropOffSelectVM(this.mDropOffToolCandidates, this.mTargetEmployee, this.mToolDisplayCache, this.mCurrentLoggedInInfo, this.mInfo, selectedTools =>
            {
                int selectedCount = selectedTools != null ? selectedTools.Count() : 0;
                Log.Write($"User selected {selectedCount} tools");
                this.mSelectedTools = selectedTools;
                this.NextTask(selectedCount != 0 ? null : new ConditionInfo(ConditionCodes.Cancel, ConditionLocations.Drop_Off_State_Manager_Select_Drop_Off_Tools, null), true);
            }, true).Launch(), null);
        }

        private void SelectDropOffCompartment()
        {
            // Because && binds tighter than ||, an address is blocked when its item is not a
            // drop-off candidate and its address is above zero, or when any in-process tool
            // already uses that compartment. For example, a candidate compartment at address 3
            // holding an in-process tool is blocked; a candidate at address 5 with none stays
            // selectable.
            List<int> notSelectableAddresses = this.mInfo.DeviceParameters.ToolReturnSetup.GetListOfModuleItems().Where(item => !item.ItemType.IsDropOffCandidate() && item.Address > 0 || this.mToolsInProcess.Any(tip => tip.Compartment == item.Address)).Select(item => item.Address).ToList();
            DoorOperations.LedIndicateAvailableDoors(this.mInfo, notSelectableAddresses, () => new FxDoorPickerVM(this.mInfo, selectedDoorAddress =>
            {
                Log.Write($"selected door address: {selectedDoorAddress}");
                // A null address means the picker was left without a choice, so the run ends as
                // Cancel.
                if (selectedDoorAddress.HasValue)
                {
                    // A door with no module item gives null here, which counts as not a drop
                    // chute.
                    this.mIsDropChute = FxModuleItemTypes.DROP_CHUTE == this.mInfo.DeviceParameters.ToolReturnSetup.GetModuleItem(selectedDoorAddress.Value)?.ItemType;
                    this.mCompartmentAddress = selectedDoorAddress.Value;
                    if (this.mIsDropChute)
                        this.AlterTaskList(this.GetDropChuteActions());
                    else
                        this.AlterTaskList(this.GetNonDropChuteActions());
                    this.NextTask(null, true);
                }
                else
                    this.NextTask(new ConditionInfo(ConditionCodes.Cancel, ConditionLocations.Drop_Off_State_Manager_Select_Drop_Off_Compartment, null), true);
            }, GUIStrings.Select + ": " + GUIStrings.DropOffCompartment, true, notSelectableAddresses, null).Launch());
        }

        private void ObtainTagFromDrawer()
        {
            // The first personal-drawer item serves as the bag/tag drawer; with none configured
            // this step is skipped.
            FxModuleItem bagTagDrawer = this.mInfo.DeviceParameters.ToolReturnSetup.FilterModuleItemsByType(FxModuleItemTypes.PERSONAL_DRAWER).FirstOrDefault();
            if (bagTagDrawer != null)
            {
                DoorOperations.LedIndicateOpenDoor(this.mInfo, bagTagDrawer.Address, new Action(() => DoorOperations.OpenDoorAndMonitor(
                    this.mInfo, bagTagDrawer.Address, GUIStrings.ObtainBagOrTagFromDrawer,
                    new List<FxDoorOperationCancelReasons>()
                    {
                        FxDoorOperationCancelReasons.Door_Open_User_Cancel,
                        FxDoorOperationCancelReasons.Faulted_Door,
                        FxDoorOperationCancelReasons.Latch_Failure
                    }, r =>
                    {
                        // Drawer_Request passes its code on after the user closes the drawer; any
                        // other result turns the LEDs off and ends the step with that code as its
                        // condition.
                        if (r == ConditionCodes.Drawer_Request)
                            this.MakeUserCloseDoorThenProceed(bagTagDrawer.Address, GUIStrings.CloseDoor, r, ConditionLocations.Drop_Off_State_Manager_Obtain_Tag_From_Drawer);
                        else
                            DoorOperations.TurnOffAllLeds(this.mInfo, () => this.NextTask(new ConditionInfo(r, ConditionLocations.Drop_Off_State_Manager_Obtain_Tag_From_Drawer, null), true));
                    }, null)));
            }
            else
            {
                Log.Write("No bag/tag drawer available, moving on to next step");
                this.NextTask(null, true);
            }
        }

        private void ExternalTagScan() => new UserScanRequestVM(GUIStrings.TagScanPrompt, scanResult =>
        {
            Log.Write("User scan: " + scanResult);
            this.mScannedTag = scanResult;
            // An empty or blank scan opens a dialog: Continue runs the scan again on a new task,
            // and Cancel ends the run.
            if (string.IsNullOrWhiteSpace(scanResult))
                new DialogOverlayVM(GUIStrings.TagNotScanned, this.mInfo, ans =>
                {
                    if (ans)
                        Task.Run(this.ExternalTagScan);
                    else
                        this.NextTask(new ConditionInfo(ConditionCodes.Cancel, ConditionLocations.Drop_Off_State_Manager_External_Tag_Scan, null), true);
                }, GUIStrings.Continue, GUIStrings.Cancel, 0, true).Launch();
            else
                this.ValidateTag();
        }, this.mInfo, 10000, true, null).Launch();

        /// <summary>
        /// On success it calls NextTask itself, so the step that called it finishes here.
        /// </summary>
        private void ValidateTag()
        {
            new PleaseWaitVM(() =>
            {
                ServiceOperationWrapper.TryServiceOp_Exception(this.mInfo, ConditionLocations.Drop_Off_State_Manager_Validate_Tag, () =>
                {
                    this.mInfo.ServiceInterface.ValidateAvailableTag(this.mScannedTag);
                    Log.Write("Tag validated");
                }, true);
                this.NextTask(null, true);
            }, GUIStrings.Validating, this.mInfo, ConditionLocations.Drop_Off_State_Manager_Validate_Tag, null, false, () => new DialogOverlayVM(GUIStrings.Tag + ": " + GUIStrings.Invalid + ".  " + GUIStrings.SelectOptionPrompt, this.mInfo, ans =>
          {
              if (ans)
              {
                  if (this.mIsDropChute)
                  {
                      this.AlterTaskList(this.GetDropChuteActions());
                      this.MakeUserCloseDoorThenProceed(this.mCompartmentAddress, GUIStrings.RemoveItemsAndCloseDoor, ConditionCodes.NoError, ConditionLocations.Drop_Off_State_Manager_Validate_Tag_Select_Again_Close_Door_Then_Success);
                  }
                  else
                  {
                      this.AlterTaskList(this.GetNonDropChuteActions());
                      this.NextTask(null, true);
                  }
              }
              else if (this.mIsDropChute)
                  this.MakeUserCloseDoorThenProceed(this.mCompartmentAddress, GUIStrings.RemoveItemsAndCloseDoor, ConditionCodes.Cancel, ConditionLocations.Drop_Off_State_Manager_Validate_Tag_Select_Again_Close_Door_Then_Success);
              else
                  this.NextTask(new ConditionInfo(ConditionCodes.Cancel, ConditionLocations.Drop_Off_State_Manager_Validate_Tag, null), true);
          }, GUIStrings.SelectNewBagTag, GUIStrings.Cancel, 0, false).Launch()).Launch();
        }

        private void SecureTool()
        {
            // Errors from turning on the chute placement guide are only logged, so the tool can
            // still be placed without it.
            if (this.mIsDropChute)
            {
                try
                {
                    DropChuteHelper.GetDropChuteScannerInterface(this.mInfo, ConditionLocations.Drop_Off_State_Manager_Secure_Tool_After_Turn_off_LEDs).ActivatePlacementGuide();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            List<FxDoorOperationCancelReasons> selectableErrors = new List<FxDoorOperationCancelReasons>()
            {
                FxDoorOperationCancelReasons.User_Cancel,
                FxDoorOperationCancelReasons.Timeout_No_Door_Open,
                FxDoorOperationCancelReasons.Timeout_Door_Closed,
                FxDoorOperationCancelReasons.Faulted_Door,
                FxDoorOperationCancelReasons.Latch_Failure
            };
            // For a chute, Timeout_Door_Closed is dropped from the reasons the user can pick.
            if (this.mIsDropChute)
                selectableErrors.Remove(FxDoorOperationCancelReasons.Timeout_Door_Closed);
            DoorOperations.LedIndicateOpenDoor(this.mInfo, this.mCompartmentAddress, () => DoorOperations.OpenDoorAndMonitor(this.mInfo, this.mCompartmentAddress, this.mIsDropChute ? GUIStrings.SecureToolInDropChute : GUIStrings.SecureToolInCompartment, selectableErrors, r => DoorOperations.TurnOffAllLeds(this.mInfo, () =>
            {
                // Tool_Not_Dropped cuts the remaining steps down to door selection, which loads a
                // full step list again once a door is picked; Tags_Not_Scanned switches to the
                // compartment steps. Either way the user empties and closes the door, then the run
                // goes on with NoError.
                if (r == ConditionCodes.Tool_Not_Dropped || r == ConditionCodes.Tags_Not_Scanned)
                {
                    this.GetCurrentTaskList();
                    if (r == ConditionCodes.Tool_Not_Dropped)
                        this.AlterTaskList(new List<Action>()
                        {
                            this.SelectDropOffCompartment
                        });
                    else
                        this.AlterTaskList(this.GetNonDropChuteActions());
                    this.MakeUserCloseDoorThenProceed(this.mCompartmentAddress, GUIStrings.RemoveItemsAndCloseDoor, ConditionCodes.NoError, ConditionLocations.Drop_Off_State_Manager_Validate_Tag_Select_Again_Close_Door_Then_Success2);
                }
                else if (r == ConditionCodes.Cancel)
                    this.MakeUserCloseDoorThenProceed(this.mCompartmentAddress, GUIStrings.RemoveItemsAndCloseDoor, ConditionCodes.Cancel, ConditionLocations.Drop_Off_State_Manager_Secure_Tool_After_Turn_off_LEDs);
                else if (r != ConditionCodes.NoError)
                    this.NextTask(new ConditionInfo(r, ConditionLocations.Drop_Off_State_Manager_Secure_Tool_After_Turn_off_LEDs, null), true);
                else
                    this.NextTask(null, true);
            }), null));
        }

        private void DropChuteTagScan()
        {
            // Captured by the scanner callback and read by the completion action once the wait
            // ends.
            bool scanSuccess = false;
            new PleaseWaitVM(() =>
            {
                // The wait action blocks on this event until the scanner callback fires; a failed
                // scan only sets it after the message is closed, so the retry steps are queued
                // first.
                ManualResetEvent resetEvent = new ManualResetEvent(false);
                try
                {
                    DropChuteHelper.GetDropChuteScannerInterface(this.mInfo, ConditionLocations.Drop_Off_State_Manager_Drop_Chute_Scan_Bar_Code).ScanBarcode(data =>
                    {
                        if (string.IsNullOrWhiteSpace(data))
                        {
                            Log.Write("Tag Not Scanned");
                            this.mScannedTag = null;
                            // The run is not stopped: the message re-queues tool placement and
                            // another scan, and the completion action then calls NextTask so those
                            // re-queued steps run.
                            this.ShowDialogThenDefineCallback(() => resetEvent.Set());
                        }
                        else
                        {
                            Log.Write("Tag Scanned: " + data);
                            this.mScannedTag = data;
                            scanSuccess = true;
                            resetEvent.Set();
                        }
                    }, 3000);
                    resetEvent.WaitOne();
                }
                finally
                {
                    resetEvent?.Dispose();
                }
            }, GUIStrings.DropChute + ": " + GUIStrings.Scanning, this.mInfo, ConditionLocations.Drop_Off_State_Manager_Drop_Chute_Scan_Bar_Code, () =>
            {
                // Only a real read goes on to the service check; a failed read calls NextTask so
                // the re-queued steps run.
                if (scanSuccess)
                    this.ValidateTag();
                else
                    this.NextTask(null, true);
            }, false, () => this.ShowDialogThenDefineCallback(() => this.NextTask(null, true))).Launch();
        }

        /// <summary>
        /// Plays a beep with the not-scanned text, and when the message is closed puts SecureTool
        /// and then DropChuteTagScan at the head of the remaining steps before running the
        /// callback.
        /// </summary>
        private void ShowDialogThenDefineCallback(Action callback)
        {
            this.mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Beep, GUIStrings.TagNotScanned));
            new MessageOverlayVM(GUIStrings.TagNotScanned, this.mInfo, () =>
            {
                List<Action> currentTaskList = this.GetCurrentTaskList();
                currentTaskList.Insert(0, this.SecureTool);
                currentTaskList.Insert(1, this.DropChuteTagScan);
                this.AlterTaskList(currentTaskList);
                callback();
            }, 0, false).Launch();
        }

        private void OpenDropChute() => this.DropChuteCommand((intrfc, cb) => intrfc.OpenChute(cb), ConditionLocations.Drop_Off_State_Manager_Drop_Chute_Open_Door, GUIStrings.Opening);

        /// <summary>
        /// Passes skipOnPrevError so a chute that failed to open, and whose error the user chose to
        /// report, is not told to close.
        /// </summary>
        private void CloseDropChute() => this.DropChuteCommand((intrfc, cb) => intrfc.CloseChute(cb), ConditionLocations.Drop_Off_State_Manager_Drop_Chute_Close_Door, GUIStrings.Closing, true);

        /// <summary>
        /// Runs one chute door command and waits on an event for its result callback. A result
        /// other than NoError is turned into a ToolControlException so the wait screen takes its
        /// failure path, which offers a retry.
        /// </summary>
        private void DropChuteCommand(
            Action<IDropChuteDoors, Action<ConditionInfo>> commandWithCallback,
            ConditionLocations location,
            string commandTitle,
            bool skipOnPrevError = false)
        {
            // A reported chute error already holds the final condition, so the command is skipped
            // and the run goes on.
            if (skipOnPrevError && this.mDropChuteErrorInfo != null)
            {
                this.NextTask(null, true);
            }
            else
            {
                ConditionInfo errorInfo = null;
                new PleaseWaitVM(() =>
                {
                    using (ManualResetEvent resetEvent = new ManualResetEvent(false))
                    {
                        commandWithCallback(DropChuteHelper.GetDropChuteDoorInterface(this.mInfo, location), result =>
                        {
                            if (result.Condition != ConditionCodes.NoError)
                                errorInfo = new ConditionInfo(result.Condition, location, result.Details);
                            resetEvent.Set();
                        });
                        resetEvent.WaitOne();
                        if (errorInfo != null)
                            throw new ToolControlException(errorInfo, null);
                    }
                }, GUIStrings.DropChute + ": " + commandTitle, this.mInfo, location, () => this.NextTask(null, true), false, () => this.DropChuteRetryPrompt(() => this.DropChuteCommand(commandWithCallback, location, commandTitle, skipOnPrevError), errorInfo ?? new ConditionInfo(ConditionCodes.Drop_Chute_Error, location, null))).Launch();
            }
        }

        /// <summary>
        /// Retry runs the whole command again; report error stores the condition for the end of the
        /// run and goes on, so the summary is still shown.
        /// </summary>
        private void DropChuteRetryPrompt(Action retryAction, ConditionInfo errorInfo) => new DialogOverlayVM(GUIStrings.DropChute + ": " + GUIStrings.Error, this.mInfo, r =>
        {
            Log.Write($"Drop chute failed: User response to retry: {(object) r}");
            // The answer is handled on a new task.
            Task.Run(() =>
            {
                if (r)
                    retryAction();
                else
                {
                    this.mDropChuteErrorInfo = errorInfo;
                    this.NextTask(null, true);
                }
            });
        }, GUIStrings.Retry, GUIStrings.ReportError, 0, false).Launch();

        private void RequestDroppedOffToolUpdates() => new PleaseWaitVM(() =>
       {
           this.mEventTime = DateTime.UtcNow;
           // For a chute the drop-off is recorded against the address of the first LockPlaceholder
           // item; with no such item First throws InvalidOperationException.
           int compartment = this.mIsDropChute ? this.mInfo.DeviceParameters.ToolReturnSetup.FilterModuleItemsByType(FxModuleItemTypes.LockPlaceholder).First().Address : this.mCompartmentAddress;
           List<WcfToolStatusUpdate> statusUpdates = null;
           // With nothing selected, no status updates are built, the service is not called and
           // mUpdatedToolsInProcess stays unset.
           if (this.mSelectedTools.Count > 0)
           {
               // Only DropOffToolDisplay entries give status changes; personal tools are sent to
               // DropOffTools only as a second id list.
               statusUpdates = this.mSelectedTools.Where(t => t is DropOffToolDisplay).SelectMany(td => ((DropOffToolDisplay) td).WcfUpdate(this.mEventTime, this.mInfo.CurrentEmployee).ToolStatusChanges).ToList();
               ServiceOperationWrapper.TryServiceOp_Exception(this.mInfo, ConditionLocations.Drop_Off_State_Manager_Request_Dropped_Off_Tool_Updates_Create_Updates, () => this.mUpdatedToolsInProcess = this.mInfo.ServiceInterface.DropOffTools(this.mSelectedTools.Where(t => t is DropOffToolDisplay).Select(t => t.ItemId).ToList(), this.mSelectedTools.Where(t => t is DropOffPersonalTool).Select(t => t.ItemId).ToList(), compartment, statusUpdates, this.mScannedTag), true);
           }
           this.NextTask(null, true);
       }, GUIStrings.Downloading, this.mInfo, ConditionLocations.Drop_Off_State_Manager_Request_Dropped_Off_Tool_Updates_Loading, null, false, () => this.NextTask(new ConditionInfo(ConditionCodes.Stay_On_Page, ConditionLocations.Drop_Off_State_Manager_Request_Dropped_Off_Tool_Updates_Loading, null), true)).Launch();

        private void FinalUserFeedback() => ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Drop_Off_State_Manager_Final_User_Feedback, this.mInfo, () =>
        {
            try
            {
                string msg;
                // The print action is offered only when the printers support receipts; otherwise
                // the summary gets null.
                Action action = ReceiptMaker.IsPrintSupported(this.mInfo.Printers, out msg) ? this.PrintDropOffReceipt : null;
                SessionSummaryFactory.CreateToolDropOffSessionSumaryVM(this.mSelectedTools, this.mInfo, action, 10, null).Launch();
            }
            finally
            {
                this.NextTask(this.mDropChuteErrorInfo, true);
            }
        }, null);

        private void PrintDropOffReceipt() => ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Drop_Off_State_Manager_Print_Drop_Off_Receipt, this.mInfo, () =>
       {
           // The header holds the employee, the local date and time from mEventTime with the
           // location name, and the count of dropped-off items.
           List<string> receiptScanList = new List<string>()
           {
               "Drop off receipt for " + this.mInfo.CurrentEmployee.DisplayName,
               this.mEventTime.ToLocalTime().ToShortDateString() + " " + this.mEventTime.ToLocalTime().ToShortTimeString() + " at " + this.mInfo.DeviceLocation.Name,
               string.Format("{0} items dropped off", mSelectedTools.Count())
           };
           // Each selected tool gets the id of the matching in-process record, matched on
           // PersonalToolID for personal tools and ToolID otherwise; no match leaves null.
           foreach (IDropOffToolDisplay selectedTool in this.mSelectedTools)
           {
               if (selectedTool.IsPersonalTool)
                   selectedTool.InProcessId = this.mUpdatedToolsInProcess.FirstOrDefault(tip => tip.PersonalToolID == selectedTool.ItemId)?.Id;
               else
                   selectedTool.InProcessId = this.mUpdatedToolsInProcess.FirstOrDefault(tip => tip.ToolID == selectedTool.ItemId)?.Id;
           }
           ReceiptMaker.PrintToolDetailsReceipt(this.mInfo, receiptScanList, this.mSelectedTools);
       }, null);

        /// <summary>
        /// Fleet tools are streamed through DbSyncer for the target and current employees; personal
        /// tools from the service are added only when the target employee is the one logged in.
        /// </summary>
        private List<IDropOffToolDisplay> GetDropOffToolCandidates(IDropOffDeviceService dropOffService)
        {
            List<IDropOffToolDisplay> list = (from t in new DbSyncer(this.mInfo).StreamWcfToolDisplay_DropOffCandidates(this.mTargetEmployee.Id, this.mInfo.CurrentEmployee.Id)
                                              select ToolDisplayFactory.CreateDropOffToolDisplay(t, this.mToolDisplayCache)).ToList<IDropOffToolDisplay>();
            if (this.mTargetEmployee.Id == this.mCurrentLoggedInInfo.Employee.Id)
                list.AddRange((from pt in dropOffService.GetPersonalToolDropOffCandidatesList(this.mTargetEmployee.Id) select new DropOffPersonalTool(pt, this.mToolDisplayCache)).ToList<DropOffPersonalTool>());
            return list;
        }
    }
}
