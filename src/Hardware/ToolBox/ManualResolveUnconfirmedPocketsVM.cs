/*
 * Guides a drawer through the manual steps needed to settle ambiguous tool detections, then
 * reports back through a single callback. The steps run in a fixed order: an optional pick of
 * which users are involved, then each pocket set needing manual confirmation, then needs-confirm
 * clears drawn from the optional drawer cache, then verifications. Each step launches an overlay
 * view model and returns; that overlay's callback takes the shared lock and advances to the next
 * step, consuming the work lists from the front. A drawer-close event sets a cancel flag and
 * cancels whichever overlay is current. Finish unsubscribes that listener before running the
 * callback, then clears the callback.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Media;
using ToolControlDatabase;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlGUI;
using ToolControlGUI.OpticalToolBox;
using ToolControlGUI.Shared.Images;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Verifications;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;
using static Common.Log;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Holds all step state in the fields below. Only the constructor starts the sequence; every
    /// later step runs from an overlay callback or from the drawer-state event.
    /// </summary>
    public class ManualResolveUnconfirmedPocketsVM
    {
        #region Fields

        /// <summary>
        /// Finish invokes this once, passing true only from the drawer-close path with no overlay
        /// open and from the user-picker exception path. It is then cleared, so a second Finish
        /// does not call it again.
        /// </summary>
        private Action<bool> mCallback;

        /// <summary>
        /// Holds the caller's list by reference, not a copy; AdvanceToNextSet removes sets from
        /// index 0, so the caller's list is emptied as work proceeds.
        /// </summary>
        private readonly List<ToolDetectionMonitor.ToolConfirmSet> mSetsNeedingManualConfirm;

        /// <summary>
        /// Also held by reference and consumed from index 0.
        /// AggregateForcedVerifyChecksIntoListAndStartVerify appends tools from the drawer cache
        /// before the verify phase starts.
        /// </summary>
        private readonly List<ToolDetectData> mVerifies;
        // may be modified 
        private List<ToolDetectData> mNeedsConfirms;

        /// <summary>
        /// Non-null only while a set picker is on screen; the drawer-close handler uses this to
        /// decide which overlay to cancel.
        /// </summary>
        private PickPocketFromReturnCandidatesVM mManualSetPicker;

        /// <summary>
        /// Serialises overlay callbacks against the drawer-state event. Monitor locks are
        /// re-entrant, so a callback reached synchronously on a thread that already holds the lock
        /// can take it again.
        /// </summary>
        private readonly object mLockObject = new object();

        private readonly IDeviceInfo mInfo;        

        private readonly int mDrawerNumber;

        /// <summary>
        /// Cleared by Finish after unsubscribing, so later Finish calls skip the unsubscribe.
        /// </summary>
        private IDrawerStateChangeEventProvider mDrawerChangeEventProvider;

        /// <summary>
        /// Set only while the user picker is open; the drawer-close handler checks it first among
        /// the overlays.
        /// </summary>
        private PickUsersToResolvePocketsVM mUserPicker;

        private VerificationOverlayVM mVerifyOverlay;

        /// <summary>
        /// Set only while the needs-confirm picker is open; cleared in OnNeedsConfirmPickResponse.
        /// </summary>
        private NeedsConfirmClearPickerVM mConfirmClearOverlay;

        /// <summary>
        /// Set once by the first drawer-close event. The user-picker, needs-confirm and verify
        /// callbacks check it and finish instead of advancing; OnManualSelectionResult decides only
        /// from its own argument.
        /// </summary>
        private bool mIsCancelled;
        
        /// <summary>
        /// Optional drawer cache. When it is null, no extra needs-verify or needs-confirm tools are
        /// gathered.
        /// </summary>
        private readonly List<ToolDetectData> mForcedValidateCache;

        /// <summary>
        /// When true, cache tools of every employee are included, and the declined-verification
        /// checks receive a null employee id instead of the current employee.
        /// </summary>
        private readonly bool mForceValidateIncludesAllUsers;

        /// <summary>
        /// Built lazily by DrawerImageSource the first time a picker needs it.
        /// </summary>
        private ImageSource mDrawerImageSource;

        /// <summary>
        /// Stays null until the user picker returns. While it is null, every set goes to the manual
        /// picker; once set, HandleCurrentSet may auto-resolve sets.
        /// </summary>
        private List<int> mSelectedUserIds;

        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Stores the references, rejects a run with nothing to do, subscribes to drawer events and
        /// starts the first step synchronously. If the drawer cache yields no work, Finish and the
        /// callback can run before the constructor returns.
        /// </summary>
        public ManualResolveUnconfirmedPocketsVM(int drawerNumber, List<ToolDetectionMonitor.ToolConfirmSet> setsNeedingManualConfirm, List<ToolDetectData> toolsNeedingReturnVerify, IDeviceInfo deviceInfo, IDrawerStateChangeEventProvider drawerChangeEventProvider, Action<bool> callback, List<ToolDetectData> drawerCacheForceValidate=null, bool validateCacheForAllUsers=false)
        {
            mSetsNeedingManualConfirm = setsNeedingManualConfirm;
            mCallback = callback;
            mInfo = deviceInfo;
            mDrawerNumber = drawerNumber;
            mDrawerChangeEventProvider = drawerChangeEventProvider;
            mVerifies = toolsNeedingReturnVerify;
            mNeedsConfirms = new List<ToolDetectData>();
            mForcedValidateCache = drawerCacheForceValidate;
            mForceValidateIncludesAllUsers = validateCacheForAllUsers;

            var anyUnique = setsNeedingManualConfirm.Any(s=>s.HasUnique);
            var anyOtherUsers = setsNeedingManualConfirm.Any(s=>s.HasOtherUsers);

            //make sure we have at least something to do here
            if (!anyUnique && !anyOtherUsers && mVerifies.Count == 0 && drawerCacheForceValidate == null)
            {
                // This is thrown before the drawer event is subscribed, so a rejected run leaves
                // no listener attached.
                throw new Exception("No unique, verify, other user sets, or forceValidateCache provided, manual confirm not necessary");
            }
                
            // Holding the lock during start-up keeps a drawer-close event from interleaving with
            // the first launch.
            lock (mLockObject)
            {
                if (mDrawerChangeEventProvider != null)
                {
                    // Subscribing before the first overlay launches lets a close during the very
                    // first step cancel it.
                    mDrawerChangeEventProvider.DrawerStateChangedEvent += OnDrawerStateChangedEvent;
                }

                //set is already ignore no user set
                mSetsNeedingManualConfirm.ForEach(s=>s.PocketsNeedingConfirm.ForEach(p=>p.MultipleOptionsNotSelected = true));

                //make user selection first
                if (anyOtherUsers)
                {
                    // Gathers the employee of every return candidate across all sets and keeps the
                    // first per Id. Example: candidates issued to employees 5, 7 and 5 give the
                    // list [5, 7].
                    var distinctUsers = mSetsNeedingManualConfirm.SelectMany(s => s.ReturnCandidates.Select(ts => ts.ToolData.IssuedTool.Employee))
                                                                 .GroupBy(e => e.Id).Select(g => g.First()).ToList();

                    // The selection returns through OnUserOptionSelected, which stores the chosen
                    // ids and then calls AdvanceToNextSet.
                    mUserPicker = new PickUsersToResolvePocketsVM(distinctUsers, setsNeedingManualConfirm, mInfo, OnUserOptionSelected);
                    mUserPicker.Launch();
                }
                else
                {
                    // With no other users, mSelectedUserIds stays null, so HandleCurrentSet sends
                    // every set to the manual picker.
                    AdvanceToNextSet();
                }
            }
        }

        /// <summary>
        /// Acts only on the first drawer-close event; open events and any later closes are ignored.
        /// It cancels at most one overlay, checked in a fixed order, and relies on the flag so that
        /// overlay's callback finishes instead of advancing.
        /// </summary>
        private void OnDrawerStateChangedEvent(DrawerStateChangeData data)
        {
            mInfo.ErrorHandlerFactory.Get(() =>
            {
                lock (mLockObject)
                {
                    if (!mIsCancelled && !data.IsOpen)
                    {
                        mIsCancelled = true;
                        Write(Common.Log.Type.WARN, "Drawer closed during manual confirm, cancelling dialog");
                        
                        //should close the form, preventing the descendent code from running because of the flag
                        if (mUserPicker != null)
                        {
                            // Runs with the lock held. If the cancel runs the picker callback
                            // synchronously on this thread, the re-entrant lock lets that callback
                            // proceed.
                            mUserPicker.CancelCommand.Execute(null);
                        }
                        else if (mConfirmClearOverlay != null)
                        {
                            mConfirmClearOverlay.CancelCommand.Execute(null);
                        }
                        else if (mManualSetPicker != null)
                        {
                            mManualSetPicker.CancelCommand.Execute(null);
                        }
                        else if (mVerifyOverlay != null)
                        {
                            mVerifyOverlay.CancelCommand.Execute(null);
                        }
                        else
                        {
                            //nothing current so just finish here
                            Finish(true);
                        }
                    }
                }
            }, ConditionLocations.ManualResolveUnconfirmedPocketsDrawerStateChanged)();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// does cleanup locally first then calls callback
        /// </summary>
        private void Finish(bool wasEventCancelled = false)
        {
            //cleanup off-thread listeners first so the callback doesn't operate weird
            if (mDrawerChangeEventProvider != null)
            {
                // Detaching first means code run by the callback cannot receive another drawer
                // event from this instance.
                mDrawerChangeEventProvider.DrawerStateChangedEvent -= OnDrawerStateChangedEvent;
            }

            // Every success, cancel and exception path funnels through here; after the first call,
            // the null-conditional invoke does nothing.
            mCallback?.Invoke(wasEventCancelled);

            mCallback = null;
            mDrawerChangeEventProvider = null;
        }

        /// <summary>
        /// Callback for the set picker, and also called directly after an auto-resolve. It clears
        /// the picker reference, then finishes on false or moves to the next set on true.
        /// </summary>
        private void OnManualSelectionResult(bool goodResult)
        {
            mInfo.ErrorHandlerFactory.Get(() =>
            {
                try
                {
                    lock (mLockObject)
                    {
                        mManualSetPicker = null;

                        if (!goodResult)
                        {
                            Write("Process cancelled");
                            Finish();
                        }
                        else
                        {
                            AdvanceToNextSet();
                        }
                    }
                }
                catch (Exception)
                {
                    // Finishing before rethrowing ensures the caller's callback still runs when a
                    // later step throws.
                    Finish();
                    throw;
                }
            }, ConditionLocations.ManualResolveUnconfirmedPocketsManualSelection)();
        }

        /// <summary>
        /// Pops the first remaining set. When none are left, it moves on to gather needs-confirm
        /// and verify work.
        /// </summary>
        private void AdvanceToNextSet()
        {
            if (mSetsNeedingManualConfirm.Count == 0)
            {
                AggregateForcedVerifyChecksIntoListAndStartVerify();
            }
            else
            {
                var currentSet = mSetsNeedingManualConfirm[0];
                mSetsNeedingManualConfirm.RemoveAt(0);
                HandleCurrentSet(currentSet);
            }
        }

        /// <summary>
        /// Auto-resolves a set only when users were picked and the set has no unique tools. The
        /// selected users' candidate count must equal the number of pockets, or a single user must
        /// have more candidates than pockets. Example: one user, 2 pockets and 3 candidates
        /// auto-resolves; two users with 3 candidates for 2 pockets goes to the picker.
        /// </summary>
        private void HandleCurrentSet(ToolDetectionMonitor.ToolConfirmSet currentSet)
        {
            //allowed to resolve sets that cannot be resolved irrespectively of users since the set is not a unique set and not a first user tie breaker set
            if (mSelectedUserIds != null && !currentSet.HasUnique)
            {
                // The candidate count comes from the set itself for the given employee list; it
                // decides between auto-resolve and the picker.
                var numReturnCandidates = currentSet.PotentialReturnCountForEmployeeList(mSelectedUserIds);

                // dont want to get stuck here automatically when its not possible
                if (numReturnCandidates == currentSet.PocketsNeedingConfirm.Count || (mSelectedUserIds.Count == 1 && numReturnCandidates > currentSet.PocketsNeedingConfirm.Count))  
                {
                    //resolve the set here automatically with the users 
                    Write($"Auto-resolved set for {currentSet.PocketsNeedingConfirm.Count} tools {currentSet.PocketsNeedingConfirm[0].ToolData?.DisplayName}");

                    //just take the top choice, the first set might mean extra ties from the user, so just pick the top ones since we dont have a good way to prompt to deal with this if it was a few extra
                    //we already know passed in candidates are for the user we just need to find the right pockets
                    var pocketsToRemove = currentSet.PocketsNeedingConfirm.Where(pnc => mSelectedUserIds.Any(sui => pnc.ToolData.IsIssuedForEmployee(sui))).ToList();
                    // Candidates issued to the selected users form the swap pool. Pockets that are
                    // also in pocketsToRemove are taken out of the pool below so they are not
                    // reused.
                    var reserveCandidates = currentSet.ReturnCandidates.Where(pnc => mSelectedUserIds.Any(sui => pnc.ToolData.IsIssuedForEmployee(sui))).ToList();

                    // Pockets already issued to a selected user are marked returned in place and
                    // dropped from both lists. The loop iterates the separate ToList copy, so
                    // removing from PocketsNeedingConfirm is allowed.
                    foreach (var pnc in pocketsToRemove)
                    {
                        pnc.Issued = false; //it shouldnt even say issued, we just need to return the tools that were candidates for people who were not issuing the tools
                        pnc.Confirmed = true;
                        pnc.ManuallyConfirmed = true;
                        pnc.MultipleOptionsNotSelected = false;
                        //remove so we can use this return candidate as a swap pocket
                        currentSet.PocketsNeedingConfirm.Remove(pnc);
                        reserveCandidates.Remove(pnc);
                    }

                    //now we can use reserve candidates to set pockets needing confirm for this particular employee
                    foreach (var pNc in currentSet.PocketsNeedingConfirm)
                    {
                        // Each remaining pocket takes the next unused candidate. If the pool is
                        // empty, First throws; the enclosing callback's catch then finishes and
                        // rethrows.
                        var returnCandidate = reserveCandidates.First();
                        pNc.SwapPockets(returnCandidate);
                        pNc.Issued = false; //shouldnt return to being issued, just be a return candidate since this is not the employee issuing it
                        pNc.Confirmed = true;
                        pNc.ManuallyConfirmed = true;
                        pNc.MultipleOptionsNotSelected = false;
                        
                        //remove candidate we used to swap
                        reserveCandidates.RemoveAt(0);
                    }

                    // Reuses the picker callback to advance, so auto-resolved sets chain
                    // recursively through AdvanceToNextSet until a set needs the picker or the
                    // queue empties.
                    OnManualSelectionResult(true);
                }
                else
                {
                    //we need to show a window to resolve here
                    mManualSetPicker = new PickPocketFromReturnCandidatesVM(currentSet, DrawerImageSource, mInfo, OnManualSelectionResult);
                    mManualSetPicker.Launch();
                }

            }
            else
            {
                //ask about at least one return candidate since we are not done until all the necessary pockets exist by resolving them through user interaction
                mManualSetPicker = new PickPocketFromReturnCandidatesVM(currentSet, DrawerImageSource, mInfo, OnManualSelectionResult);
                mManualSetPicker.Launch();
            }
        }

        /// <summary>
        /// Runs once all sets are done. From the cache it adds tools not issued, with a
        /// needs-verify status and not already queued, filtered to the current employee unless all
        /// users are included. With the ClearNeedsConfirm permission it also builds the
        /// needs-confirm list.
        /// </summary>
        private void AggregateForcedVerifyChecksIntoListAndStartVerify()
        {
            if (mForcedValidateCache != null)
            {
                var add = mForcedValidateCache.Where(t =>
                    t.ToolData.GetToolStatusDisplay(ToolStatuses.NeedsVerified) != null &&
                    !t.ToolData.IsIssued && !mVerifies.Any(v=> v.ToolData.Id == t.ToolData.Id)).ToList();

                // Records the starting count only so the log line can report how many tools were
                // added.
                var dbgStartCount = mVerifies.Count;

                if (mForceValidateIncludesAllUsers)
                {
                    mVerifies.AddRange(add);
                }
                else
                {
                    // The earlier filter already ensured the needs-verify status is non-null, so
                    // this comparison matches on its employee id.
                    mVerifies.AddRange(add.Where(t =>
                        t.ToolData.GetToolStatusDisplay(ToolStatuses.NeedsVerified)?.Employee.Id == mInfo.CurrentEmployee.Id));
                }
                Write($"Added {mVerifies.Count - dbgStartCount} extra tools with needs verify status to list");


                //if your permission level is high enough to allow needs confirm, grab these as well
                if (mInfo.CurrentEmployeePermissionsAtDevice[(int)Permissions.ClearNeedsConfirm])
                {
                    if (mForceValidateIncludesAllUsers)
                    {
                        // Replaces the list rather than appending; this runs once per run, when
                        // the set queue first empties.
                        mNeedsConfirms = mForcedValidateCache.Where(t =>
                            t.ToolData.GetToolStatusDisplay(ToolStatuses.NeedsConfirmed) != null &&
                            !t.ToolData.IsIssued).ToList();
                    }
                    else
                    {
                        mNeedsConfirms = mForcedValidateCache.Where(t =>
                            t.ToolData.GetToolStatusDisplay(ToolStatuses.NeedsConfirmed)?.Employee.Id ==
                            mInfo.CurrentEmployee.Id && !t.ToolData.IsIssued).ToList();
                    }
                }
            }

            // All needs-confirm clears run before any verification; AdvanceToNextNeedsConfirm
            // hands off to the verify phase when its list empties.
            if (mNeedsConfirms.Count > 0)
            {
                AdvanceToNextNeedsConfirm();
            }
            else
            {
                AdvanceToNextVerify();
            }
        }

        /// <summary>
        /// Handles the front needs-confirm tool, or moves on to verifications when none remain.
        /// </summary>
        private void AdvanceToNextNeedsConfirm()
        {
            if (mNeedsConfirms.Count == 0)
            {
                Write("Process successfully completed");
                AdvanceToNextVerify();
            }
            else
            {
                HandleCurrentNeedsConfirm();
            }
        }

        /// <summary>
        /// Offers a choice for the front needs-confirm tool. The options are that tool plus cache
        /// tools of the same master with no color tag that are issued or unique-new, plus a cancel
        /// entry. The database connection stays open only while the option objects are built.
        /// </summary>
        private void HandleCurrentNeedsConfirm()
        {
            var needsConfirmTool = mNeedsConfirms[0];
            List<ToolDetectData> needsConfirmForThisMaster;
            List<ToolDetectDataNeedsConfirmClear> confirmClearOptions;
            using(DbConnection c = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                c.Open();
                needsConfirmForThisMaster = mForcedValidateCache.Where(t=> 
                        t.ToolData.MasterTool.Id == needsConfirmTool.ToolData.MasterTool.Id &&
                         t.ToolData.Id != needsConfirmTool.ToolData.Id && 
                         (t.ToolData.ToolInfo.ColorTag == null && (t.ToolData.IsIssued || t.ToolData.IsUniqueNew()))).ToList();

                // Inserting at index 0 keeps the needs-confirm tool first, so it survives the
                // DisplayName dedupe below.
                needsConfirmForThisMaster.Insert(0,needsConfirmTool);

                var serviceParams = new ToolControlDatabase.DisplayClasses.ToolDisplayCache(c, mInfo.UserDefinedFieldCache);
                confirmClearOptions = needsConfirmForThisMaster.Select(tdd=>new ToolDetectDataNeedsConfirmClear(tdd, false, serviceParams.UserDefinedFieldTitle01, serviceParams.UserDefinedFieldTitle02,c))
                                                               .ToList();
            }

            // just one way to add a cancel button
            confirmClearOptions.Add(new ToolDetectDataNeedsConfirmClear(null,false,null,null,null));

            // Keeps the first option for each DisplayName; groups follow first-occurrence order,
            // so the option order is preserved.
            confirmClearOptions = confirmClearOptions.GroupBy(s=>s.DisplayName).Select(g=>g.First()).ToList();
            
            // The choice returns through OnNeedsConfirmPickResponse, which removes this tool and
            // moves to the next.
            mConfirmClearOverlay = new NeedsConfirmClearPickerVM(confirmClearOptions, DrawerImageSource, mInfo, OnNeedsConfirmPickResponse);
            mConfirmClearOverlay.Launch();
        }

        /// <summary>
        /// Clears the overlay reference. If cancelled it finishes; otherwise it drops the front
        /// tool whatever the answer and handles the next.
        /// </summary>
        private void OnNeedsConfirmPickResponse(bool confirmed)
        {
            mInfo.ErrorHandlerFactory.Get(() =>
            {
                try
                {
                    lock (mLockObject)
                    {
                        mConfirmClearOverlay = null;

                        if (mIsCancelled)
                        {
                            Write("Process cancelled");
                            Finish();
                        }
                        else
                        {
                            mNeedsConfirms.RemoveAt(0);
                            AdvanceToNextNeedsConfirm();
                        }
                    }
                }
                catch (Exception)
                {
                    Finish();
                    throw;
                }
            }, ConditionLocations.ManualResolveUnconfirmedPocketsNeedsConfirmPick)();
        }

        /// <summary>
        /// An empty verify list is the normal end of a run, so Finish reports false.
        /// </summary>
        private void AdvanceToNextVerify()
        {
            if (mVerifies.Count == 0)
            {
                Write("Process successfully completed");
                Finish();
            }
            else
            {
                HandleCurrentVerify();
            }
        }

        /// <summary>
        /// Works out up to two verification ids for the front tool from its ReturnVerified and
        /// IssueVerified flags. Example: return verify 3 and issue verify 4 both needed give first
        /// 3 and second 4. If both are 3, second stays null and one prompt covers both, because
        /// OnVerifyResult matches the id against both master ids.
        /// </summary>
        private void HandleCurrentVerify()
        {
            
            var verifyTool = mVerifies[0];

            string overlayMsg = null;

            var hasSpecifiedTouchPoint = false;
            int? firstVerificationId = null, secondVerificationId = null;
            
            bool showCancel = false, verifyReturn = false;

            //determine which verifications we need to check
            if (!verifyTool.ReturnVerified)
            {
                // A cancel option is shown only when return verification is still outstanding.
                showCancel = true;
                if (verifyTool.ToolData.IsVerificationPreviouslyDeclinedReturnCandidate(mForceValidateIncludesAllUsers ? (int?)null : mInfo.CurrentEmployee.Id) ||
                    verifyTool.RequiresVerifyToReturn || verifyTool.ToolData.IsVerificationPreverifyReturnCandidate(mInfo.CurrentEmployee.Id))
                {
                    verifyReturn = true;
                    firstVerificationId = verifyTool.ToolData.MasterTool.ReturnVerify.Value;

                    // The overlay message is shown only when the tool still counts as issued.
                    overlayMsg = verifyTool.Issued ? EnumStrings.ToolStatuses_NotReturned : null;
                }
            }

            if(!verifyTool.IssueVerified)
            {
                if (verifyTool.RequiresVerifyToIssue || verifyTool.ToolData.IsVerificationPreviouslyDeclinedIssueCandidate(mForceValidateIncludesAllUsers ? (int?)null : mInfo.CurrentEmployee.Id))
                {
                    hasSpecifiedTouchPoint = true;

                    if (firstVerificationId != null)
                    {
                        //same changes for both, we dont want to call verification response twice so condense it into one
                        if (firstVerificationId != verifyTool.ToolData.MasterTool.IssueVerify.Value)
                        {
                            secondVerificationId = verifyTool.ToolData.MasterTool.IssueVerify.Value;
                        }
                    }
                    else
                    {
                        // Assigned without .Value, so a master with no issue verification leaves
                        // this null and the tool reaches the skip branch.
                        firstVerificationId = verifyTool.ToolData.MasterTool.IssueVerify;
                    }
                }
            }
            
            //we either chose a verification, or if there was nothing to do we choose the right touch point anyway and verification will take care of it
            if (firstVerificationId != null)
            {
                // The result lambda captures both ids. A second id only signals that another
                // prompt is needed, because HandleCurrentVerify recomputes which check remains
                // from the updated flags.
                mVerifyOverlay = new VerificationOverlayVM(mInfo, verifyTool.ToolData, firstVerificationId.Value, hasSpecifiedTouchPoint, verifyReturn,
                                                          finishType =>
                                                          {
                                                              OnVerifyResult(finishType.ToTriStateResponse(), firstVerificationId.Value,
                                                                             secondVerificationId);
                                                          }, () =>
                                                          {
                                                              // The second delegate launches a commit overlay for
                                                              // this tool with the current employee.
                                                              new CommitToolOverlayVM(mInfo, mInfo.CurrentEmployee, verifyTool.ToolData.Id,
                                                                                      true, true).Launch();
                                                          }, overlayMsg);

                mVerifyOverlay.Launch();
            }
            else
            {
                //skip this one because we cant find the verification (it probably doesnt have any verifications)
                Write(Common.Log.Type.WARN, "no verifications found for tool, skipping");
                // Treats the tool as verified with no id. A master verification id that is also
                // null compares equal to this null, so that flag becomes true before the tool is
                // removed.
                OnVerifyResult(true, null,null);
            }
        }
        
        /// <summary>
        /// Handles a verification result for the front tool. A null result or the cancel flag
        /// finishes. Otherwise it sets the matching flags, updates the tool on success, and either
        /// prompts again for the same tool or removes it and moves on.
        /// </summary>
        private void OnVerifyResult(bool? verified, int? verificationId, int? nextVerificationId)
        {
            mInfo.ErrorHandlerFactory.Get(() =>
            {
                try
                {
                    lock (mLockObject)
                    {
                        var currentTool = mVerifies[0];

                        mVerifyOverlay = null;

                        if (verified == null || mIsCancelled)
                        {
                            Write("Process cancelled");
                            Finish();
                        }
                        else
                        {
                            // Both checks can match one id when return and issue share a
                            // verification, setting both flags from one answer.
                            if (verificationId == currentTool.ToolData.MasterTool.ReturnVerify)
                            {
                                currentTool.ReturnVerified = verified.Value;
                            }
                            if (verificationId == currentTool.ToolData.MasterTool.IssueVerify)
                            {
                                currentTool.IssueVerified = verified.Value;
                            }

                            //update visually how similar to actual event handler code flow
                            if (verified.Value)
                            {
                                currentTool.ToolData.UpdateVerificationAfterResponse(verified, mInfo.CurrentEmployee, verificationId);
                            }

                            // Only a passed first check triggers the second prompt.
                            // HandleCurrentVerify then sees ReturnVerified true and selects the
                            // issue verification. A failed check drops the tool instead.
                            if (verified.Value && nextVerificationId != null)
                            {
                                HandleCurrentVerify();
                            }
                            else
                            {
                                mVerifies.RemoveAt(0);
                                AdvanceToNextVerify();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Finish();
                    throw;
                }
            }, ConditionLocations.ManualResolveUnconfirmedPocketsVerifyResult)();
        }
        #endregion

        /// <summary>
        /// Built on first use by a picker and reused for the rest of the run.
        /// </summary>
        private ImageSource DrawerImageSource
        {
            get
            {
                return mDrawerImageSource ?? (mDrawerImageSource = new TrainedDrawerImageGetter(mDrawerNumber, mInfo.Device.SerialNumber).ImageSource);
            }
        }

        /// <summary>
        /// Callback for the user picker. A null selection or the cancel flag finishes; otherwise it
        /// stores the chosen ids, which HandleCurrentSet then uses to auto-resolve, and starts the
        /// set queue.
        /// </summary>
        private void OnUserOptionSelected(List<IScreenObject> selectedUsers)
        {
            mInfo.ErrorHandlerFactory.Get(() =>
            {
                try
                {
                    lock (mLockObject)
                    {
                        mUserPicker = null;
                        if (selectedUsers == null || mIsCancelled)
                        {
                            Write("Process cancelled");
                            Finish();
                        }
                        else
                        {
                            mSelectedUserIds = selectedUsers.Select(su => su.Id).ToList();

                            AdvanceToNextSet();
                        }
                    }
                }
                catch (Exception)
                {
                    // Unlike the other callbacks, this catch reports the run as cancelled by
                    // passing true before rethrowing.
                    Finish(true);
                    throw;
                }
            }, ConditionLocations.ManualResolveUnconfirmedPocketsUserOptionSelected)();
        }
    }
}
