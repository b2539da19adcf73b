/*
 * Runs a kiosk pickup: it unlocks the compartments holding the selected bags and watches door
 * state and tag scans. Each door gets a colour and LED state, and a condition code, status updates
 * and tagless bags are reported once everything is done. Start subscribes to user scans and sets
 * the LEDs, then opens the doors through DoorOperations.OpenDoorsAndMonitor, whose per-update
 * callback runs ErrorStateHandler and then UpdateDoorStatus. Scans arrive on a background thread
 * through OnUserScanReceived, and the error handlers launch dialogs that shrink mSelectedBags or
 * grow mScannedBags. Both paths end in UpdateDoorStatus, which calls Finish once the work is
 * complete, and Finish reports through the constructor callback at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools.InProcess;
using ToolControlGUI.Tools.Selectors;
using ToolControlOperations.EventLog.Events;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
// ReSharper disable LocalizableElement

namespace ToolControlDevice.Hardware.ToolKiosk.Pickup
{
    /// <summary>
    /// mIsFinished is never reset, so once the callback has fired, later Finish calls and door
    /// error reports on the same instance are ignored.
    /// </summary>
    public class GrantDoorAccessAndWaitForTagScan
    {
        // === Constructor Inputs ======================
        private readonly IDeviceInfo                               mInfo;
        /// <summary>
        /// Holds the caller's own list, not a copy, and several error handlers remove bags from it,
        /// which shrinks the set of bags that must be scanned before the pickup can complete.
        /// </summary>
        private readonly List<ToolDisplayBag>                      mSelectedBags;
        /// <summary>
        /// Called at most once, from Finish, with the condition code plus the live status update
        /// and tagless bag lists.
        /// </summary>
        private readonly Action<ConditionCodes, (List<WcfToolStatusUpdate>, List<ToolDisplayBag>)>   mCallbackWithCondition;
        private readonly ToolDisplayCache                          mToolDisplayCache;
        private readonly WcfDropOffDeviceLogInInfo                 mDropOffInfo;

        /// <summary>
        /// Each brush is built from a pair of theme colours. Closed and scanned uses okay/okay,
        /// open and scanned uses warning/warning, closed and not scanned uses alert/warning, and
        /// open and not scanned uses alert/alert.
        /// </summary>
        private readonly Brush                                     mDoorClosedAndScannedBrush;                              
        private readonly Brush                                     mDoorOpenAndScannedBrush;
        private readonly Brush                                     mDoorClosedAndNotScannedBrush;
        private readonly Brush                                     mDoorOpenAndNotScannedBrush;
        // ==============================================
        private List<int>                                          mDoorAddressesToOpen;
        private DoorMonitor                                        mDoorMonitor;
        /// <summary>
        /// Replaced wholesale by each monitor update that carries a list. It starts empty rather
        /// than null, so the cancel hookup in UpdateDoorStatus can happen before the first update.
        /// </summary>
        private List<int>                                          mOpenedDoors = new List<int>();
        private bool                                               mIsFinished; // This gets confused with finish tasks hence, "mIsFinished" instead of "mIsFinish"
        private readonly object                                    mFinishLockObject = new object(); // final tasks might not all process through the UI thread, so we have to lock them in

        /// <summary>
        /// Set by the door error handlers. In Finish, a door error outranks a scanner error.
        /// </summary>
        private ConditionCodes                                     mDoorError;
        private ConditionCodes                                     mScannerError;

        /// <summary>
        /// Written from the scan thread and from dialog callbacks, so additions go through
        /// mLockObject.
        /// </summary>
        private readonly List<ToolDisplayBag>                      mScannedBags = new List<ToolDisplayBag>();
        /// <summary>
        /// Guards mScannedBags and the whole door refresh, so one refresh finishes before the next
        /// starts.
        /// </summary>
        private readonly object                                    mLockObject = new object();
        private readonly List<WcfToolStatusUpdate>                 mToolStatusUpdates = new List<WcfToolStatusUpdate>();
        /// <summary>
        /// Bags the user confirmed have no attached tag. They count as scanned but are handed back
        /// so the caller can resolve them later.
        /// </summary>
        private readonly List<ToolDisplayBag>                      mBagsWithoutTags = new List<ToolDisplayBag>();
        // ==============================================

        public GrantDoorAccessAndWaitForTagScan(IDeviceInfo info, ToolDisplayCache toolDisplayCache, WcfDropOffDeviceLogInInfo dropOffInfo, List<ToolDisplayBag> selectedBags, Action<ConditionCodes, (List<WcfToolStatusUpdate>, List<ToolDisplayBag>)> callbackWithCondition)
        {
            mInfo = info;
            mSelectedBags = selectedBags;
            mCallbackWithCondition = callbackWithCondition;
            mToolDisplayCache = toolDisplayCache;
            mDropOffInfo = dropOffInfo;

            // FindResource looks the colours up by resource key and throws if a key is missing,
            // and each resource must be a Color for the cast to succeed.
            var doorAlertColor = (Color)Application.Current.FindResource(nameof(ToolControlGUI.Properties.Resources.StdAlertColor));
            var doorWarnColor = (Color)Application.Current.FindResource(nameof(ToolControlGUI.Properties.Resources.StdWarningColor));
            var doorOkayColor = (Color)Application.Current.FindResource(nameof(ToolControlGUI.Properties.Resources.StdOkayColor));
            
            // Built once in the constructor, so the door colours and legend colours stay the same
            // for the whole pickup.
            mDoorClosedAndScannedBrush = FxLockerVM.GetBrush((doorOkayColor, doorOkayColor));
            mDoorOpenAndScannedBrush = FxLockerVM.GetBrush((doorWarnColor, doorWarnColor));
            mDoorClosedAndNotScannedBrush = FxLockerVM.GetBrush((doorAlertColor, doorWarnColor));
            mDoorOpenAndNotScannedBrush = FxLockerVM.GetBrush((doorAlertColor, doorAlertColor));
        }

        /// <summary>
        /// Call this after construction. Scans are accepted only once the door monitor exists,
        /// because OnUserScanReceived drops scans while ItemHighlighterVM is null.
        /// </summary>
        public void Start()
        {
            // Reduces the bags to the distinct compartments holding them, so a door holding three
            // bags is opened once.
            mDoorAddressesToOpen = mSelectedBags.GetDistinctListOfCompartments();

            // Subscribes with a kept-alive reference on a background thread, so this instance
            // stays subscribed until Finish unsubscribes it, and scan handling must lock shared
            // lists.
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceived, ThreadOption.BackgroundThread, true);
            // Sets every door and compartment LED to red fast blink first, and only opens the
            // doors from the completion callback.
            DoorOperations.SetLeds(mInfo, mDoorAddressesToOpen, LedStatesDralaNix.RedFastBlink, LedStatesDralaNix.RedFastBlink, () =>
            {   
                // Each monitor update passes through error handling and then a door refresh, and
                // that refresh is where completion is normally detected.
                mDoorMonitor = DoorOperations.OpenDoorsAndMonitor(mInfo, mDoorAddressesToOpen, GUIStrings.RemoveTool + ". 🠊 " + GUIStrings.CloseDoor + ". 🠊 " + GUIStrings.ScanTag + ".", (update, doorHighlighter) => 
                {
                    // Runs before the refresh so that a handler which sets mDoorError directly
                    // (the door will not close, or closed doors cannot be read with all bags
                    // scanned) lets this same update's refresh treat the doors as done.
                    ErrorStateHandler(update.UserReportedError);
                    // An update with no open-door list keeps the last known list instead of
                    // clearing it.
                    if (update.OpenDoors != null)
                    {
                        mOpenedDoors = update.OpenDoors;
                    }

                    UpdateDoorStatus(doorHighlighter);

                    return true;
                },  new List<FxDoorOperationCancelReasons>
                {
                    FxDoorOperationCancelReasons.DoorNotOpening,
                    FxDoorOperationCancelReasons.ItemSelectedAccidentally,
                    FxDoorOperationCancelReasons.TagReadXTimes,
                    FxDoorOperationCancelReasons.ConfirmManualTag,
                    FxDoorOperationCancelReasons.BagNotInCompartment,
                    FxDoorOperationCancelReasons.TagNotAttached,
                    FxDoorOperationCancelReasons.DoorWillNotClose,
                    FxDoorOperationCancelReasons.ReadingTagProblem
                }, new List<LegendItem>
                {
                    new LegendItem(mDoorOpenAndNotScannedBrush, GUIStrings.RemoveTool + ". 🠊 " + GUIStrings.CloseDoor),
                    new LegendItem(mDoorClosedAndNotScannedBrush, GUIStrings.ScanTag),
                    new LegendItem(mDoorOpenAndScannedBrush, GUIStrings.CloseDoor),
                    new LegendItem(mDoorClosedAndScannedBrush, GUIStrings.Complete)
                });
            }, LedStatesDralaNix.Off, LedStatesDralaNix.Off);            
        }

        /// <summary>
        /// Null until OpenDoorsAndMonitor has returned, and both scan handling and the door refresh
        /// do nothing while it is null.
        /// </summary>
        private ItemHighlighterVM ItemHighlighterVM => mDoorMonitor?.DoorHighlighterVM;

        /// <summary>
        /// Reports the result exactly once. It can be reached from a completed refresh or from the
        /// highlighter's cancel callback.
        /// </summary>
        private void Finish(bool isCancelled = false)
        {
            // this might be called by multiple background tasks through the ui threads, so must be locked 
            lock (mFinishLockObject)
            {
                // A second caller, such as a cancel arriving just after completion, returns here
                // without calling back again.
                if (mIsFinished)
                {
                    return;
                }

                mIsFinished = true;
                // Unsubscribing is required because the subscription keeps this instance alive and
                // would go on feeding scans after the result is reported.
                mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceived);
                
                // Precedence is cancelled, then door error, then scanner error, then OK. For
                // example, a door that will not close plus a manually confirmed tag yields
                // UnableToCloseDoorsForAllTools.
                var conditionCode = ConditionCodes.OK;
                if (isCancelled)
                {
                    conditionCode = ConditionCodes.ProcessCancelled;
                }
                else if (mDoorError != ConditionCodes.OK)
                {
                    conditionCode = mDoorError;
                }
                else if (mScannerError != ConditionCodes.OK)
                {
                    conditionCode = mScannerError;
                }
                
                // Runs inside the finish lock and passes the instance's own lists, not copies.
                mCallbackWithCondition(conditionCode, (mToolStatusUpdates, mBagsWithoutTags));                
            }
        }

        /// <summary>
        /// Scans arrive on a background thread. Only scans that match a currently selected bag
        /// change any state.
        /// </summary>
        private void OnUserScanReceived(UserScanData scanData)
        {
            if (ItemHighlighterVM == null)
            {
                Common.Log.Write("User scan with NULL item highlighter ... ignore");
                return;
            }

            if (scanData.ScanValue == null)
            {
                Common.Log.Write("User scan with NULL scan value ... ignore");
                return;
            }
            
            // The match is an exact comparison with BagTag, so a bag already removed from the
            // selection by a handler now counts as an unrecognized scan.
            var scannedBag = mSelectedBags.FirstOrDefault(bag => bag.BagTag == scanData.ScanValue);
            if (scannedBag == null)
            {
                // The wrong-item sound tells the user that the scanned tag does not belong to this
                // pickup.
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.CUI_WrongItemRemovedReplace));
                Common.Log.Write("Unrecognized scan ... ignore");
                return;
            }

            // Scanning the same bag twice is harmless, because the bag is recorded only once.
            lock (mLockObject)
            {
                if (!mScannedBags.Contains(scannedBag))
                {
                    mScannedBags.Add(scannedBag);
                }
            }

            // The refresh may complete the pickup when this scan was the last one missing.
            UpdateDoorStatus(ItemHighlighterVM);
        }

        /// <summary>
        /// True when every bag still selected is in the scanned list, and also true for an empty
        /// selection. Scanned bags no longer selected do not matter.
        /// </summary>
        private bool AreAllBagsScanned => mSelectedBags.Except(mScannedBags).Count() == 0;
        /// <summary>
        /// A recorded door error stands in for "all doors closed and stable", so the pickup can
        /// finish with faulty door hardware once every bag is scanned.
        /// </summary>
        private bool AllTasksCompleted => (mDoorError != ConditionCodes.OK || mDoorMonitor.AllDoorsClosedAndStable) && AreAllBagsScanned;
        
        /// <summary>
        /// Recolours every door and sets its LEDs from the scan and open state, or cancels the
        /// monitor and finishes when all work is done.
        /// </summary>
        private void UpdateDoorStatus(ItemHighlighterVM doorHighlighterVM)
        {
            if (doorHighlighterVM == null)
            {
                return;
            }
            
            lock (mLockObject)
            {
                // The monitor is cancelled before Finish so that no further door updates arrive
                // once the result is reported.
                if (AllTasksCompleted)
                {
                    mDoorMonitor.Cancel();
                    Finish();
                    return;
                }
                
                // which doors have we scanned everything that we took?
                var selectedBagsToLookup = mSelectedBags.ToLookup(b => b.ToolsInProcess[0].Compartment);
                var selectedDoors = mSelectedBags.GetDistinctListOfCompartments();
                // A door counts as scanned only when every selected bag in it has been scanned,
                // e.g. 2 of 3 bags scanned leaves it unscanned. A bag entered twice in mScannedBags
                // counts once.
                var scannedDoors = mScannedBags
                    .Distinct()
                    .GroupBy(b => b.ToolsInProcess[0].Compartment)
                    .Where(b => selectedBagsToLookup[b.Key].Count() == b.Count())
                    .Select(b => b.Key!.Value)
                    .ToList();

                // The wait handle serializes the LED commands. Each door's SetLeds must signal
                // completion before the next door is sent, and Reset rearms the handle for that
                // next door.
                using (var resetEvent = new ManualResetEvent(false))
                {
                    mDoorAddressesToOpen.ForEach(door =>
                    {
                        // The defaults describe an open door that still holds unscanned bags.
                        var doorBrush = mDoorOpenAndNotScannedBrush;
                        var doorLedState = LedStatesDralaNix.RedFastBlink;
                        var compartmentLedState = LedStatesDralaNix.RedFastBlink;
                        // True when the door holds selected bags that are not all scanned. A door
                        // with no selected bags left counts as done.
                        var isBagInCompartment = !scannedDoors.Contains(door) && selectedDoors.Contains(door);
                        
                        // A door missing from mOpenedDoors is closed. It shows the
                        // closed-and-scanned colour with solid amber LEDs, or
                        // closed-and-not-scanned with blinking LEDs. An open door with everything
                        // scanned gets the open-and-scanned colour, and any other open door keeps
                        // the defaults.
                        if (mOpenedDoors?.Contains(door) == false)
                        {
                            if (!isBagInCompartment)
                            {
                                doorBrush = mDoorClosedAndScannedBrush;
                                doorLedState = LedStatesDralaNix.AmberSolid;
                                compartmentLedState = LedStatesDralaNix.AmberSolid;
                            }
                            else
                            {
                                doorBrush = mDoorClosedAndNotScannedBrush;
                                doorLedState = LedStatesDralaNix.AmberFastBlink;
                                compartmentLedState = LedStatesDralaNix.RedFastBlink;
                            }
                        }
                        else if (!isBagInCompartment)
                        {
                            doorBrush = mDoorOpenAndScannedBrush;
                            doorLedState = LedStatesDralaNix.RedFastBlink;
                            compartmentLedState = LedStatesDralaNix.AmberFastBlink;
                        }
                        
                        doorHighlighterVM.SetDoorBackgroundBrush(door, doorBrush);
                        // The door and the compartment LEDs are set separately. For example, a
                        // closed door with unscanned bags blinks amber on the door and red in the
                        // compartment.
                        DoorOperations.SetLeds(mInfo, door, doorLedState, compartmentLedState, () =>
                        {
                            resetEvent.Set();
                        });
                        
                        // Blocks this refresh, while it holds mLockObject, until the LED command
                        // reports completion.
                        resetEvent.WaitOne();
                        resetEvent.Reset();
                    });
                }
               
                // The cancel callback is attached only once no doors are open, and only once, so
                // cancelling from the highlighter then finishes as ProcessCancelled.
                if (mOpenedDoors?.Count == 0 && doorHighlighterVM.CancelledCallback == null)
                {
                    doorHighlighterVM.CancelledCallback = () => Finish(isCancelled: true);
                }
            }
        }

        /// <summary>
        /// Maps a user-reported door problem to its handler, under the finish lock, and ignores it
        /// after Finish has run.
        /// </summary>
        private void ErrorStateHandler(FxDoorOperationCancelReasons cancelReason)
        {
            // this might be called by multiple background tasks through the ui threads
            lock (mFinishLockObject)
            {
                if (mIsFinished)
                {
                    return;
                }
                switch (cancelReason)
                {
                    case FxDoorOperationCancelReasons.DoorWillNotClose:
                        DoorWillNotCloseErrorHandler();
                        break;
                    
                    case FxDoorOperationCancelReasons.ReadingTagProblem:
                    // A reported lid opening is handled the same way as a tag reading problem.
                    case FxDoorOperationCancelReasons.LidOpened:
                        DoorCloseNotReadErrorHandler();
                        break;
                    
                    case FxDoorOperationCancelReasons.DoorNotOpening:
                        ReopenDoorsErrorHandler();
                        break;

                    case FxDoorOperationCancelReasons.ConfirmManualTag:
                    case FxDoorOperationCancelReasons.TagReadXTimes:
                        ManualTagConfirmationErrorHandler(cancelReason);
                        break;
                    
                    case FxDoorOperationCancelReasons.ItemSelectedAccidentally:
                        ItemSelectedAccidentallyErrorHandler();
                        break;
                    
                    case FxDoorOperationCancelReasons.BagNotInCompartment:
                        BagNotInCompartmentErrorHandler();
                        break;
                    
                    case FxDoorOperationCancelReasons.TagNotAttached:
                        TagNotAttachedErrorHandler();
                        break;
                    
                    // NoReason arrives on ordinary updates and needs no handling.
                    case FxDoorOperationCancelReasons.NoReason:
                        break;
                    
                    default:
                        // Reasons with no handler are only logged and do not stop the pickup.
                        Common.Log.Write(Common.Log.Type.Error, $"Not implemented condition reported: {cancelReason}");
                        break;
                }
            }
        }

        /// <summary>
        /// Always records the door error, so completion then depends only on all bags being
        /// scanned.
        /// </summary>
        private void DoorWillNotCloseErrorHandler()
        {
            mDoorError = ConditionCodes.UnableToCloseDoorsForAllTools;

            if (AreAllBagsScanned)
            {
                // To allow users to take and replace tools after scanning is complete
                Common.Log.Write("Door will not close error reported after all bags scanned ... proceed with the process");
            }
            else
            {
                Common.Log.Write("Door will not close error reported before all bags scanned ... prompt user to finish scanning");
                // The door-still-open sound prompts the user to keep scanning the bags still
                // outstanding.
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.CUI_DoorStillOpen));
            }
        }

        /// <summary>
        /// With every bag scanned, records the error and lets the next refresh finish. Otherwise
        /// the user picks which unscanned bags sit behind closed doors, and those bags are dropped
        /// from the pickup.
        /// </summary>
        private void DoorCloseNotReadErrorHandler()
        {
            if (AreAllBagsScanned)
            {
                Common.Log.Write("Doors are all closed but hardware can't detect ... all bags have been scanned so proceed with the process");
                mDoorError = ConditionCodes.UnableToDetectDoorsClosed;
                return;
            }
            
            // determine which unscanned items are no longer accessible
            new ToolSelectVM<ToolDisplayBag>(mInfo, GUIStrings.SelectInaccessableItems, GUIStrings.UnscannedItemsFromOpenedDoors,
                GUIStrings.ItemsBehindClosedDoors, mSelectedBags.Except(mScannedBags).ToList(), null,
                GUIStrings.RemoveInaccessableItemsFromPickupList, bagsToRemove =>
            {
                // A null result means the dialog was cancelled. No error is recorded, so the same
                // problem can be reported again.
                if (bagsToRemove == null)
                {
                    Common.Log.Write("User cancelled");
                    return;
                }

                // Removing bags shrinks the set that AreAllBagsScanned checks, so dropping every
                // unscanned bag makes the scan side complete.
                bagsToRemove.ForEach(bag => mSelectedBags.Remove(bag));
                if (!AreAllBagsScanned)
                {
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.CUI_DoorStillOpen));
                }
                // Recorded even when bags remain unscanned, which removes door state from the
                // completion check.
                mDoorError = ConditionCodes.UnableToDetectDoorsClosed;
                
            }, null, true).Launch();
        }

        /// <summary>
        /// Reopens every door from the initial compartment list.
        /// </summary>
        private void ReopenDoorsErrorHandler()
        {
            DoorOperations.OpenDoors(mInfo, mDoorAddressesToOpen, update =>
            {
                // Only a real error from the reopen operation is passed on to the monitor's error
                // reporter.
                if (update.UserReportedError != FxDoorOperationCancelReasons.NoReason)
                {
                    // to cancel this on the armed system update VM portion
                    mDoorMonitor.UserErrorReporter.UserError = update.UserReportedError;
                }
            });
        }

        /// <summary>
        /// Lets the user confirm tags by hand for bags not yet scanned, then logs the confirmations
        /// and treats those bags as scanned.
        /// </summary>
        private void ManualTagConfirmationErrorHandler(FxDoorOperationCancelReasons reason)
        {
            new ToolSelectVM<ToolDisplayBag>(mInfo, GUIStrings.ManuallyConfirmTheItemTags, GUIStrings.Unconfirmed,
                GUIStrings.Confirm, mSelectedBags.Except(mScannedBags).ToList(), null,
                GUIStrings.Confirm, confirmedBags =>
            {
                if (confirmedBags == null)
                {
                    Common.Log.Write("User cancelled");
                    return;
                }
                
                // Writes one log per tool in each confirmed bag, and each tool needs a TrackingID.
                CreateAndSaveTrackingBagToolInProcessEventLogs(confirmedBags, (bag, tip) => 
                    ToolProcessLogBuilder.TrackingBagTagManuallyConfirmedByUser(mInfo.EventInfo, null, tip.Id, tip.TrackingID!.Value, bag.BagTag));
                
                // report the unreadable tags when the user had to confirm them manually
                if (reason == FxDoorOperationCancelReasons.ConfirmManualTag)
                {
                    // TagReadXTimes also opens this dialog but records no scanner error.
                    mScannerError = ConditionCodes.ToolTagUnreadableForAllTools;
                }
                
                // Finish manually scanned bags
                lock (mLockObject)
                {
                    // Only unscanned bags were offered, so this adds no duplicates.
                    mScannedBags.AddRange(confirmedBags);
                }

                // Completion itself is detected by the next door refresh. Here the sound only
                // reminds the user when work remains.
                if (!AllTasksCompleted)
                {
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.CUI_DoorStillOpen));
                }
                
            }, null, false).Launch();
        }

        /// <summary>
        /// Offers every selected bag, scanned or not, for deselection, and logs a cancelled pickup
        /// for each tool in the deselected bags.
        /// </summary>
        private void ItemSelectedAccidentallyErrorHandler()
        {
            new ToolPickupDeselectVM(mInfo, mSelectedBags, bagsToDeselect =>
            {
                if (bagsToDeselect == null)
                {
                    Common.Log.Write("User cancelled");
                    return;
                }
                
                CreateAndSaveTrackingBagToolInProcessEventLogs(bagsToDeselect, (bag, tip) => 
                    ToolProcessLogBuilder.TrackingBagPickupCancelled(mInfo.EventInfo, null, tip.Id, tip.TrackingID!.Value, bag.BagTag));

                lock (mLockObject)
                {
                    // A deselected bag leaves both lists, so it is neither required nor counted as
                    // scanned.
                    bagsToDeselect.ForEach(bag =>
                    {
                        mScannedBags.Remove(bag);
                        mSelectedBags.Remove(bag);
                    });
                }
                
            }).Launch();
        }

        /// <summary>
        /// Logs and drops the bags the user marks as missing. It asks for tool statuses only when a
        /// missing bag holds a tool with a ToolID.
        /// </summary>
        private void BagNotInCompartmentErrorHandler()
        {
            // Assigned by the selection dialog's callback before reportMissingBags can run, and
            // read by reportMissingBags through the closure.
            List<ToolDisplayBag> missingBags = null;

            Action<IEnumerable<WcfStatusType>> reportMissingBags = selectedTypes =>
            {
                // One timestamp is shared by the event logs and by every status update from this
                // report.
                var statusTime = DateTime.UtcNow;
                CreateAndSaveTrackingBagToolInProcessEventLogs(missingBags, (bag, tip) => 
                    ToolProcessLogBuilder.TrackingBagNotInCompartment(mInfo.EventInfo, statusTime, tip.Id, tip.TrackingID!.Value, bag.BagTag));

                // remove missing tools from selected list
                missingBags.ForEach(bag => mSelectedBags.Remove(bag));

                // A null or empty status list adds no updates. Otherwise each tool with a ToolID
                // gets one update per chosen status, so two tools and three statuses give six
                // updates.
                if (selectedTypes?.Count() > 0)
                {
                    mToolStatusUpdates.AddRange(missingBags
                        .SelectMany(bag => bag.ToolsInProcess)
                        .Where(tip => tip.ToolID.HasValue)
                        .SelectMany(tip =>
                        {
                            return selectedTypes
                                .Select(st => new WcfToolStatusUpdate(new WcfToolStatus
                                {
                                    DateApplied = statusTime,
                                    EmployeeID = mInfo.CurrentEmployee?.Id,
                                    ToolID = (int)tip.ToolID!,
                                    StatusID = st.Id
                                },
                                mInfo.CurrentEmployee?.Id,
                                StatusLogReasons.ReportedMissing));
                        }));
                }

                // Completion is detected by the next door refresh. Here the sound only reminds the
                // user when work remains.
                if (!AllTasksCompleted)
                {
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.CUI_DoorStillOpen));
                }
            };

            new ToolSelectVM<ToolDisplayBag>(mInfo, GUIStrings.SelectMissingItems, GUIStrings.UnscannedButPresentItems,
                GUIStrings.MissingItems, mSelectedBags.Except(mScannedBags).ToList(), null,
                GUIStrings.ReportAsMissing, selectedBags =>
            {
                missingBags = selectedBags;
                if (missingBags == null)
                {
                    Common.Log.Write("User cancelled");
                    return;
                }

                // With no identified tools there are no statuses to choose, so reportMissingBags
                // runs at once with null.
                if (missingBags.Any(bag => bag.ToolsInProcess.Any(tip => tip.ToolID.HasValue)))
                {
                    new StandardOverlayVM(mInfo, GUIStrings.SelectStatusToApplyToMissingTools, new BagStatusSelectVM(mInfo, 
                        mToolDisplayCache, mDropOffInfo.Permissions, reportMissingBags), 0, false, 0, true, null).Launch();
                    return;
                }

                // no missing tools
                reportMissingBags(null);

            }, null, false).Launch();
        }

        /// <summary>
        /// Bags the user reports as having no attached tag are logged, counted as scanned and kept
        /// in mBagsWithoutTags for the caller.
        /// </summary>
        private void TagNotAttachedErrorHandler()
        {
            new ToolSelectVM<ToolDisplayBag>(mInfo, GUIStrings.SelectItemsWithoutTags, GUIStrings.ItemsWithAttachedTags,
                GUIStrings.ItemsWithMissingTags, mSelectedBags.Except(mScannedBags).ToList(), null, 
                GUIStrings.ReportUnattachedTags, bagsWithUnattachedTags =>
            {
                if (bagsWithUnattachedTags == null)
                {
                    Common.Log.Write("User cancelled");
                    return;
                }

                CreateAndSaveTrackingBagToolInProcessEventLogs(bagsWithUnattachedTags, (bag, tip) => 
                    ToolProcessLogBuilder.TrackingBagTagUnattached(mInfo.EventInfo, null, tip.Id, tip.TrackingID!.Value, bag.BagTag));
                
                // Tools with unattached tags need to be resolved after the fact
                mBagsWithoutTags.AddRange(bagsWithUnattachedTags);

                // Finish scanning without tag
                lock (mLockObject)
                {
                    mScannedBags.AddRange(bagsWithUnattachedTags);
                }

                // The repair-needed sound is played even when scanning still remains.
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.CUI_RepairNeeded));

            }, null, false).Launch();
        }

        /// <summary>
        /// Builds one event log per tool in each bag and saves them all in a single call. An empty
        /// bag list produces an empty save.
        /// </summary>
        private void CreateAndSaveTrackingBagToolInProcessEventLogs(List<ToolDisplayBag> bags, Func<ToolDisplayBag, WcfToolInProcess, WcfEventLog> createLog)
        {
            mInfo.SaveEventLogsToDatabase(bags
                .SelectMany(bag => bag.ToolsInProcess.Select(tip => createLog(bag, tip))).ToList());
        }
    }
}
