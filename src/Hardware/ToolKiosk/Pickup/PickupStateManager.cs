/*
 * Runs the kiosk tool-pickup workflow as an ordered chain of steps: it downloads the bags waiting
 * for pickup, lets the user choose bags, opens doors and waits for tag scans, sends the pickup to
 * the service, shows a summary with an optional receipt, and last reports any door or tag
 * condition that was held back. Each step ends by calling NextTask, with or without a condition,
 * and that hands control to the next entry in the list built by MakeTaskList. The steps pass data
 * to each other only through the fields below, so their order matters.
 */
using System;
using Common;
using ToolControlGUI;
using System.Linq;
using System.Collections.Generic;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools.InProcess;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI.Printer;
using ToolControlGUI.ServiceInterface;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlDevice.Hardware.ToolKiosk.Pickup
{
    public class PickupStateManager : AbstractToolReturnWorkFlow
    {
        /// <summary>
        /// Handed unchanged to the door-access step; this class does not read it itself.
        /// </summary>
        private readonly ToolDisplayCache mToolDisplayCache;
        private readonly WcfDropOffDeviceLogInInfo mDropOffInfo;
        /// <summary>
        /// Filled by GetInfoFromService and shown by SelectPickupTools as the choice list.
        /// </summary>
        private List<ToolDisplayBag> mBags;

        /// <summary>
        /// Set by the selection callback and then read by every later step for door access, tool
        /// IDs, counts and the summary.
        /// </summary>
        private List<ToolDisplayBag> mSelectedTools;

        /// <summary>
        /// Assigned only when the access step returns a non-empty list, so it stays null otherwise
        /// and is passed to PickUpTools as is.
        /// </summary>
        private List<WcfToolStatusUpdate> mToolStatusUpdates;

        /// <summary>
        /// Assigned only when non-empty. A non-null value here makes the receipt print right away
        /// and adds a missing-tags section to it.
        /// </summary>
        private List<ToolDisplayBag> mBagsWithUnattachedTags;

        /// <summary>
        /// A door or tag condition that arrives while bags are still selected is stored here, so
        /// the pickup can finish before the condition is reported.
        /// </summary>
        private ConditionCodes mDoorError;

        /// <summary>
        /// mInfo, which every step uses, comes from the base class through info.
        /// </summary>
        public PickupStateManager(IDeviceInfo info, ToolDisplayCache toolDisplayCache, WcfDropOffDeviceLogInInfo dropOffInfo) : base(info)
        {
            mToolDisplayCache = toolDisplayCache;
            mDropOffInfo = dropOffInfo;
        }

        #region Abstract Members

        /// <summary>
        /// The order is required: each entry reads fields written by the entries before it, for
        /// example selection needs mBags and the service call needs mSelectedTools.
        /// </summary>
        protected override List<Action> MakeTaskList()
        {
            return new List<Action>
            {
                GetInfoFromService,
                SelectPickupTools,
                GrantToolAccessAndWaitForTagScan,
                RequestPickupToolUpdates,
                FinalUserFeedback,
                ReportPendingHardwareErrors,
            };
        }

        #endregion

        #region Task Methods

        private void GetInfoFromService()
        {
            // Sorts bags by the lowest compartment among their tools. For example, a bag in
            // compartments 7 and 3 gets key 3 and sorts ahead of a bag in compartment 5. A bag
            // with no tools gets a null key, and nulls sort first.
            Func<List<ToolDisplayBag>> mGetToolsFunc = () =>
                mInfo.ServiceInterface.TrackingBagPickupListGet()
                    .OrderBy(tb => tb.ToolsInProcess.OrderBy(tip => tip.Compartment).FirstOrDefault()?.Compartment)
                    .Select(tb => new ToolDisplayBag(tb)).ToList();

            void Process()
            {
                mBags = ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.TOOLPICKUP_DOWNLOAD,
                    mGetToolsFunc);

                NextTask();
            }

            // When the wait screen takes its recovery path, the step reports DeviceInRecovery
            // instead of downloading.
            void DeviceRecoveryWork()
            {
                NextTask(new ConditionInfo(ConditionCodes.DeviceInRecovery, ConditionLocations.TOOLPICKUP_DOWNLOAD));
            }

            new PleaseWaitVM(Process, GUIStrings.Downloading, mInfo, ConditionLocations.TOOLPICKUP_DOWNLOAD, null, false,
                DeviceRecoveryWork).Launch();
        }

        private void SelectPickupTools()
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.TOOLPICKUP_OVERLAYCREATION, mInfo, () =>
                {
                    new ToolPickUpSelectVM(mBags, mInfo,
                           t =>
                           {
                               // A null selection counts as zero. Zero selected bags ends the flow
                               // with TaskAborted, while any selection passes null and moves on.
                               int selectedItems = t?.Count() ?? 0;
                               Log.Write($"User selected {selectedItems} tools");
                               mSelectedTools = t;
                               NextTask(selectedItems != 0 ? null : new ConditionInfo(ConditionCodes.TaskAborted,
                                   ConditionLocations.TOOLPICKUP_OVERLAYCREATION));
                           })
                       .Launch();
                });
        }

        private void GrantToolAccessAndWaitForTagScan()
        {
            // Receives the current selection. The callback reads mSelectedTools.Count only when it
            // runs, so the guards below see the count at that moment.
            new GrantDoorAccessAndWaitForTagScan(mInfo, mToolDisplayCache, mDropOffInfo, mSelectedTools,
                (condition, additionalData) =>
                {
                    if (additionalData.Item1?.Count > 0)
                    {
                        mToolStatusUpdates = additionalData.Item1;
                    }

                    if (additionalData.Item2?.Count > 0)
                    {
                        mBagsWithUnattachedTags = additionalData.Item2;
                    }

                    // Stays NoCondition for a door or tag condition that still has bags selected,
                    // so the pickup goes ahead.
                    ConditionCodes errorCanidate = ConditionCodes.NoCondition;
                    switch (condition)
                    {
                        case ConditionCodes.TaskAborted:
                            //User aborted - tell them they aborted - no biggie
                            errorCanidate = condition;
                            break;
                        // With nothing left selected, a door or tag condition ends the pickup
                        // now with the error sounds.
                        case ConditionCodes.UnableToCloseDoorsForAllTools when mSelectedTools.Count == 0:
                        case ConditionCodes.UnableToDetectDoorsClosed when mSelectedTools.Count == 0:
                        case ConditionCodes.ToolTagUnreadableForAllTools when mSelectedTools.Count == 0:
                            mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BeginError));
                            mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Abort));
                            errorCanidate = condition;
                            break;
                        // With bags still selected, the condition is deferred to
                        // ReportPendingHardwareErrors rather than passed on now.
                        case ConditionCodes.UnableToCloseDoorsForAllTools:
                        case ConditionCodes.UnableToDetectDoorsClosed:
                        case ConditionCodes.ToolTagUnreadableForAllTools:
                            mDoorError = (condition);
                            break;
                        default:
                            Log.Write(Log.Type.ERROR,
                                $"Not implemented condition code: {condition}");
                            errorCanidate = condition;
                            break;
                    }

                    NextTask(new ConditionInfo(errorCanidate, ConditionLocations.TOOLPICKUP_FINISHUPDATE));
                }
            ).Start();
        }


        private void RequestPickupToolUpdates()
        {
            void Process()
            {

                ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.TOOLPICKUP_ACTUALPICKUP, () =>
                {
                    // Sends the IDs of every tool in every selected bag, flattened into one list,
                    // together with any status updates from the access step.
                    mInfo.ServiceInterface.PickUpTools(
                        mSelectedTools.SelectMany(bag => bag.ToolsInProcess.Select(tip => tip.Id)).ToList(),
                        mToolStatusUpdates);

                    // Placed inside the service operation, so it is reached only if PickUpTools
                    // returns without throwing.
                    NextTask();
                }, true);
            }

            void DeviceRecoveryWork()
            {
                NextTask(new ConditionInfo(ConditionCodes.DeviceInRecovery, ConditionLocations.TOOLPICKUP_ACTUALPICKUP));
            }

            new PleaseWaitVM(Process, GUIStrings.Downloading, mInfo, ConditionLocations.TOOLPICKUP_ACTUALPICKUP, null, false,
                DeviceRecoveryWork).Launch();
        }

        private void FinalUserFeedback()
        {
            void Process()
            {
                // Time and counts are captured once, so the receipt matches the summary even when
                // it prints later or on another thread. For example, two bags holding 3 and 4
                // tools give bagCount 2 and toolCount 7.
                DateTime eventTime = DateTime.UtcNow;
                int bagCount = mSelectedTools.Count;
                int toolCount = mSelectedTools.Sum(bag => bag.NumberOfToolsInBag);

                Action printTask = null;
                if (ReceiptMaker.IsPrintSupported(mInfo.Printers, out _))
                {
                    if (mBagsWithUnattachedTags?.Count > 0)
                    {
                        //Print Before displaying
                        Task.Run(() => { PrintPickupReceipt(eventTime, bagCount, toolCount); });
                    }
                    else
                    {
                        //Let the overlay do its thing for a bit, then print it
                        printTask = () => { PrintPickupReceipt(eventTime, bagCount, toolCount); };
                    }
                }

                // printTask stays null when printing is unsupported or has already started, and in
                // both cases the summary gets no print action.
                SessionSummaryFactory.CreateToolPickUpSessionSumaryVM(mSelectedTools, mInfo, printTask).Launch();

                NextTask();
            }

            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.TOOLPICKUP_FINALMSG, mInfo, Process);
        }

        private void PrintPickupReceipt(DateTime eventTime, int bagCount, int toolCount)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.TOOLPICKUP_PRINTRECEIPT, mInfo, () =>
            {
                // The time is kept in UTC and converted to local time only for the receipt text.
                var contents = new List<string>
                {
                    "Pick up receipt for " + mInfo.CurrentEmployee.DisplayName,
                    eventTime.ToLocalTime().ToShortDateString() + " " + eventTime.ToLocalTime().ToShortTimeString() +
                    " at " + mInfo.DeviceLocation.Name,
                    $"{bagCount} tool bags containing {toolCount} items picked up",
                };
                
                // The extra callback appends one block per untagged bag: a blank line, its grid
                // data and description, then a barcode of its bag tag.
                ReceiptMaker.PrintReceipt(mInfo, contents, mgr =>
                {
                    if (mBagsWithUnattachedTags?.Count > 0)
                    {
                        mgr.AddLine(string.Empty);
                        mgr.AddLine(GUIStrings.MissingTagsWarning);
                        foreach (ToolDisplayBag bag in mBagsWithUnattachedTags)
                        {
                            mgr.AddLine(string.Empty);
                            mgr.AddLine(bag.PrimaryGridData + ",  " + bag.ToolDescriptionString);
                            mgr.AddBarCodeLine(bag.BagTag);
                        }
                    }
                });
            });
        }

        private void ReportPendingHardwareErrors()
        {
            // The last step: it passes on the stored door condition at the TaskListRecovery
            // location, whatever value mDoorError holds.
            NextTask(new ConditionInfo(mDoorError, ConditionLocations.TaskListRecovery), false);
        }

        #endregion
    }
}
