/*
 * Turns camera detection summaries for toolbox drawers into issue and return records for the
 * signed-in employee. Summaries are queued under mDetectionLockObject and processed one drawer at
 * a time. Each drawer's cached pocket list is refreshed from the database and scored by two
 * detection levels, and every pocket whose outcome is clear is resolved automatically. The rest go
 * through up to three optional overlays: manual resolution, returning other users' tools, and
 * clearing flagged statuses. Each overlay's callback continues the chain, which ends by writing
 * tool changes, publishing a completion event and pulling the next queued summary. A
 * session-finalize request waits until the queue drains, then auto-returns whatever is still
 * unconfirmed and resets per-session pocket flags.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Toolbox.UserControls;
using ToolControlGUI;
using ToolControlGUI.Printer;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlGUI.Tools.Verifications;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Owns the detection queue, the per-drawer caches and the active-process flag; Dispose removes
    /// the two event subscriptions made in the constructor.
    /// </summary>
    public class ToolDetectionMonitor : IDisposable
    {
        /// <summary>
        /// Payload published with ToolDetectionDataProcessingCompleteEvent once a drawer's results
        /// are finalized; the parameterless constructor describes a non-toolbox source.
        /// </summary>
        public class ToolBoxDrawerProcessingCompleteEventData
        {
            public bool IsToolbox { get; }
            public int  Drawer { get; }
            public bool AllReturnsConfirmedForDrawer { get; }
            public bool IsPostDrawerClose { get; }
            
            public bool ToolIssuedOrReturned { get; }
            /// <summary>
            /// Toolbox form: IsToolbox is always true here, and allConfirmed receives the success
            /// flag returned by FinalizeDrawerDetectionProcessing.
            /// </summary>
            public ToolBoxDrawerProcessingCompleteEventData(int drawerNumber, bool allConfirmed, bool isPostDrawerClose, bool toolIssuedOrReturned)
            {
                IsToolbox = true;
                Drawer = drawerNumber;
                AllReturnsConfirmedForDrawer = allConfirmed;
                IsPostDrawerClose = isPostDrawerClose;
                ToolIssuedOrReturned = toolIssuedOrReturned;
            }

            /// <summary>
            /// Non-toolbox form: drawer 0, everything treated as confirmed and post-close, and no
            /// tool issued or returned, so listeners see a neutral completion.
            /// </summary>
            public ToolBoxDrawerProcessingCompleteEventData()
            {
                IsToolbox = false;
                Drawer = 0;
                AllReturnsConfirmedForDrawer = true;
                IsPostDrawerClose = true;
                ToolIssuedOrReturned = false;
            }
        }

        /// <summary>
        /// Group of pockets for one master tool that AutoResolveUnconfirmedPockets could not settle
        /// and hands to the manual resolution overlay; HasUnique marks unique legacy candidates,
        /// HasOtherUsers marks candidates issued to several employees.
        /// </summary>
        public class ToolConfirmSet
        {
            public List<ToolDetectData> ReturnCandidates;
            public List<ToolDetectData> PocketsNeedingConfirm;
            public bool                 HasUnique;
            public bool                 HasOtherUsers;

            /// <summary>
            /// Counts candidates whose tool is issued to any employee in the list; for ids [5, 7]
            /// and candidates issued to 5, 7 and 9 the result is 2, and an empty list gives 0.
            /// </summary>
            public int PotentialReturnCountForEmployeeList(List<int> employeeIdList)
            {
                return
                    ReturnCandidates
                        .Where(rc => employeeIdList.Any(sei => rc.ToolData.IsIssuedForEmployee(sei)))
                        .Count();
            }
        }
        
        /// <summary>
        /// Device context supplying the current employee, event manager, connection string, device
        /// settings and configuration used throughout.
        /// </summary>
        private readonly IDeviceInfo mInfo;

        /// <summary>
        /// One stopwatch shared by every timed step; each step resets, starts and stops it before
        /// logging, so the timings are only meaningful while steps run one at a time.
        /// </summary>
        private readonly Stopwatch mStopWatch = new Stopwatch();

        /// <summary>
        /// Pending summaries; the queue and the two flags below are read and written together while
        /// holding mDetectionLockObject.
        /// </summary>
        private readonly Queue<ToolDetectionSummaryData> mDetectionSummaryQueue = new Queue<ToolDetectionSummaryData>();
        private readonly object                          mDetectionLockObject   = new object();

        /// <summary>
        /// Pocket data per drawer, indexed by drawer number minus one (drawer 1 is index 0);
        /// entries are reused between detections, so flags set on ToolDetectData carry over unless
        /// the drawer is rebuilt or session finalization resets them.
        /// </summary>
        private          List<ToolDetectData>[] mAllDrawerDataCache;
        /// <summary>
        /// Parallel validity flags; a false entry makes GetValidCacheForDrawerNumber rebuild that
        /// drawer from the database on its next access.
        /// </summary>
        private          bool[]                 mAllDrawerDataCacheIsValid;
        /// <summary>
        /// Camera count passed to each level 1 pocket evaluation.
        /// </summary>
        private readonly int                    mNumCamerasInSystem;

        /// <summary>
        /// Handed to each overlay and prompter this class creates.
        /// </summary>
        private readonly IDrawerStateChangeEventProvider mDrawerChangeEventProvider;
        
        /// <summary>
        /// True from the moment a summary, re-confirm or finalize request starts processing until
        /// ProcessNextDetectionQueueEntry finds the queue empty; only the caller that flips it from
        /// false to true starts a chain, so at most one drawer is processed at a time.
        /// </summary>
        private volatile bool mDetectionProcessActive;

        /// <summary>
        /// Set by StartFinalizeSessionToolDetection and checked when the queue empties, so
        /// finalization runs only after every pending drawer has been handled.
        /// </summary>
        private volatile bool mFinalizingSummaryResults;
        /// <summary>
        /// Callback run by CompleteFinalizeSessionToolDetection and then cleared; a second finalize
        /// request made before that replaces it.
        /// </summary>
        private          Action mSessionFinalizedCallback;
        
        /// <summary>
        /// Loads and times the cache for all drawers synchronously, so construction blocks on the
        /// database, then subscribes both cache-invalidation events to the same handler, which
        /// takes a drawer number.
        /// </summary>
        public ToolDetectionMonitor(IDeviceInfo info, int numCameras, IDrawerStateChangeEventProvider drawerChangeEventProvider)
        {
            mInfo = info;
            mNumCamerasInSystem = numCameras;
            mDrawerChangeEventProvider = drawerChangeEventProvider;
            
            mStopWatch.Reset();
            mStopWatch.Start();
            InitializeCacheAllDrawers();
            mStopWatch.Stop();
            Log.Write($"caching all drawers took {mStopWatch.ElapsedMilliseconds} msecs");
            
            mInfo.EventManager.GetEvent<Events.DrawerTrainingSignaturesUpdatedEvent>().Subscribe(InvalidateCacheForDrawerNumber, true);
            mInfo.EventManager.GetEvent<Events.InvalidateCachedPocketsForDrawerDataEvent>().Subscribe(InvalidateCacheForDrawerNumber, true);
        }

        /// <summary>
        /// Removes the two subscriptions added in the constructor; the caches and the queue are
        /// left as they are.
        /// </summary>
        public void Dispose()
        {
            mInfo.EventManager.GetEvent<Events.DrawerTrainingSignaturesUpdatedEvent>().Unsubscribe(InvalidateCacheForDrawerNumber);
            mInfo.EventManager.GetEvent<Events.InvalidateCachedPocketsForDrawerDataEvent>().Unsubscribe(InvalidateCacheForDrawerNumber);
        }
        
        /// <summary>
        /// Returns pocket ids of the drawer's unconfirmed pockets plus those needing verification
        /// or reconfirmation, reading the cache without taking mDetectionLockObject; a stale cache
        /// is rebuilt first.
        /// </summary>
        public List<int> GetListOfActiveUnconfirmedPocketIdsForDrawer(int drawer, bool includeAllUsersActiveStatus)
        {
            List<ToolDetectData> drawerData = GetValidCacheForDrawerNumber(drawer);
            return
                GetToolsNeedingConfirmVerifyAtDrawerOpen(drawerData, false, includeAllUsersActiveStatus)
                    .Select(tdd => tdd.PocketData.Cache.PocketID)
                    .ToList();
        }

        /// <summary>
        /// Selects pockets to present when a drawer is reviewed outside the post-close flow. With
        /// needsVerifyOnly false any unconfirmed pocket qualifies outright; otherwise a pocket
        /// qualifies when its return verification is pending, it is flagged for other-user
        /// reconfirmation, or its tool is a previously declined issue or return candidate or a
        /// pre-verify return candidate.
        /// </summary>
        private IEnumerable<ToolDetectData> GetToolsNeedingConfirmVerifyAtDrawerOpen(List<ToolDetectData> drawerCache, bool needsVerifyOnly, bool includeAllUsersActiveStatus)
        {
            return drawerCache.Where(t =>
                                     {
                                         if (!needsVerifyOnly && !t.Confirmed)
                                         {
                                             return true; // valid since adding new non-returned tools
                                         }

                                         // includeAllUsersActiveStatus replaces the current
                                         // employee's id with null for the two declined-candidate
                                         // checks, while the pre-verify check always uses the
                                         // current employee.
                                         return (t.RequiresVerifyToReturn && !t.ReturnVerified) ||
                                                t.OtherUserToolReConfirm ||
                                                t.ToolData.IsVerificationPreviouslyDeclinedIssueCandidate(includeAllUsersActiveStatus ? null : (int?)mInfo.CurrentEmployee.Id) ||
                                                t.ToolData.IsVerificationPreviouslyDeclinedReturnCandidate(includeAllUsersActiveStatus ? null : (int?)mInfo.CurrentEmployee.Id) ||
                                                t.ToolData.IsVerificationPreverifyReturnCandidate(mInfo.CurrentEmployee.Id);
                                     });
        }

        /// <summary>
        /// Requests that session results be finalized. The callback is stored before the lock; if
        /// processing is already active the request only sets the flag and finalization happens
        /// when the queue drains, otherwise processing starts here and, with an empty queue,
        /// finalizes at once.
        /// </summary>
        public void StartFinalizeSessionToolDetection(Action finishedCallback)
        {
            mSessionFinalizedCallback = finishedCallback;
            
            var   startProcess = false;
            lock (mDetectionLockObject)
            {
                Log.Write("Finalize session results requested");
                mFinalizingSummaryResults = true;
                if (!mDetectionProcessActive)
                {
                    mDetectionProcessActive = true;
                    startProcess            = true;
                }
            }

            if (startProcess)
            {
                ProcessNextDetectionQueueEntry();
            }
        }

        /// <summary>
        /// Runs from ProcessNextDetectionQueueEntry while mDetectionLockObject is held, so new
        /// summaries wait until it returns. It walks every drawer cache, rebuilding stale ones,
        /// returns tools still issued whose pockets were left unconfirmed or awaiting return
        /// verification, and resets every pocket's per-session flags.
        /// </summary>
        private void CompleteFinalizeSessionToolDetection()
        {
            Log.Write("Finalizing tool detection results for user session");
            List<WcfToolChangeUpdate> finalUpdates = new List<WcfToolChangeUpdate>();
            DateTime                  timeNow      = DateTime.UtcNow;
            // Drawer numbers run from 1 to the cache length because GetValidCacheForDrawerNumber
            // subtracts one.
            for (int i = 1; i <= mAllDrawerDataCache.Length; i++)
            {
                foreach (ToolDetectData ddr in GetValidCacheForDrawerNumber(i))
                {
                    if (!ddr.Confirmed || ddr.RequiresVerifyToReturn)
                    {
                        // this pocket was not confirmed during detection process so do auto-confirm at session end
                        Log.Write($"Unconfirmed pocket found...");

                        // Only tools issued in the database are returned; an unconfirmed pocket
                        // whose tool is not issued just has its flags reset below.
                        if (ddr.ToolData.IsIssued)
                        {
                            if (!ddr.Confirmed)
                            {
                                // The reason recorded with NeedsConfirm follows flags left by
                                // earlier steps: a declined other-user return gives
                                // ReturnNotConfirmed, an unselected multiple-option set gives
                                // MultipleOptions, otherwise NoReason; the issued employee's id is
                                // passed alongside the current employee.
                                StatusLogReasons logReason = StatusLogReasons.NoReason;
                                if (ddr.NotConfirmedReturnForOtherUser)
                                {
                                    logReason = StatusLogReasons.ReturnNotConfirmed;
                                }
                                else if (ddr.MultipleOptionsNotSelected)
                                {
                                    logReason = StatusLogReasons.MultipleOptions;
                                }
                                ddr.ToolData.ActivateStatus(ToolStatuses.NeedsConfirm, mInfo.CurrentEmployee, ddr.ToolData.IssuedTool.Employee.Id, logReason);
                                ddr.NotConfirmedReturnForOtherUser = false;
                                ddr.MultipleOptionsNotSelected     = false;
                            }
                            // Both unconfirmed and verify-pending pockets are returned here; a
                            // confirmed pocket skips the NeedsConfirm status, and ReturnVerified
                            // is passed through as it stands.
                            ddr.ToolData.Return(ddr.ReturnVerified);
                            finalUpdates.Add(ddr.ToolData.WcfUpdate(timeNow, mInfo.CurrentEmployee));
                        }
                    }

                    // Every pocket in every drawer, including ones that needed nothing, is reset
                    // to confirmed with all verification and reconfirmation flags cleared, ready
                    // for the next session.
                    ddr.Confirmed                 = true;
                    ddr.ManuallyConfirmed         = false;
                    ddr.OtherUserToolReConfirm    = false;
                    ddr.RequiresVerifyToReturn    = false;
                    ddr.ReturnVerified            = false;
                    ddr.RequiresVerifyToIssue     = false;
                    ddr.IssueVerified             = false;
                }
            }
            
            // Save all auto-confirmed returns
            if (finalUpdates.Count > 0)
            {
                // All returns from every drawer go out in one update call, made only when at least
                // one tool was returned.
                new ToolChangeLocalUpdater(finalUpdates, mInfo.EventInfo, mInfo.UserDefinedFieldCache).Execute(mInfo.CurrentEmployee.Id, mInfo.EventManager, mInfo.DbConnectionString, true);
            }
            
            // Invoked while the lock is still held, then cleared so each stored callback fires at
            // most once.
            mSessionFinalizedCallback?.Invoke();
            mSessionFinalizedCallback = null;
        }
        
        /// <summary>
        /// Entry point for a drawer's detection summary: it always enqueues, and starts a chain
        /// only if none is active; otherwise the running chain picks the entry up when it next
        /// calls ProcessNextDetectionQueueEntry.
        /// </summary>
        public void ProcessToolDetectionSummary(ToolDetectionSummaryData reportedData)
        {
            var startProcess = false;
            lock (mDetectionLockObject)
            {
                mDetectionSummaryQueue.Enqueue(reportedData);
                if (!mDetectionProcessActive)
                {
                    mDetectionProcessActive = true;
                    startProcess            = true;
                }
            }

            if (startProcess)
            {
                ProcessNextDetectionQueueEntry();
            }
            else
            {
                Log.Write("Detection process was already active");
            }
        }
        
        /// <summary>
        /// Drives the queue: takes one summary under the lock and processes it, or, when the queue
        /// is empty, clears mDetectionProcessActive and runs a pending session finalization. Each
        /// chain calls back into this method when done, so it runs once per queued entry plus once
        /// more to find the queue empty.
        /// </summary>
        private void ProcessNextDetectionQueueEntry()
        {
            // retrieve set
            ToolDetectionSummaryData nextSummaryDataSet;
            lock (mDetectionLockObject)
            {
                // Clearing the flag inside the same lock that enqueuers use means a summary
                // arriving right after sees the process inactive and starts a new chain rather
                // than waiting in the queue.
                if (mDetectionSummaryQueue.Count == 0)
                {
                    Log.Write("Detection summary queue empty");
                    mDetectionProcessActive = false;
                    if (mFinalizingSummaryResults)
                    {
                        mFinalizingSummaryResults = false;
                        // The flag is reset before finalization runs so a later empty-queue pass
                        // does not repeat it.
                        CompleteFinalizeSessionToolDetection();
                    }
                    return;
                }

                Log.Write($"{mDetectionSummaryQueue.Count} entries in detection queue.");
                // Dequeued under the lock but processed outside it, so new summaries can be
                // enqueued while overlays for this one are open.
                nextSummaryDataSet = mDetectionSummaryQueue.Dequeue();
            }

            // Run with error handling
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ProcessToolDetectionSummary, mInfo, () =>
                                                                                                           {
                                                                                                               // ExceptionDisplayHandler is also handed
                                                                                                               // ProcessNextDetectionQueueEntry as its second
                                                                                                               // action; the normal path reaches the same call
                                                                                                               // through CompleteToolDetectionProcessing.
                                                                                                               StartProcessToolDetectionSummary(nextSummaryDataSet);
                                                                                                           }, ProcessNextDetectionQueueEntry);
        }
        
        /// <summary>
        /// Processes one summary for its drawer: refreshes pocket links from the database, runs
        /// level 1 scoring per pocket and level 2 across the drawer, then hands the results to
        /// ConfirmToolDetectionResults, which continues the chain.
        /// </summary>
        private void StartProcessToolDetectionSummary(ToolDetectionSummaryData reportedData)
        {
            var drawerNumber = reportedData.Drawer;
            
            // A drawer marked stale by an invalidation event is rebuilt here before use.
            List<ToolDetectData> drawerCache = GetValidCacheForDrawerNumber(drawerNumber);
            
            // Refresh drawer data and update as needed
            mStopWatch.Reset();
            mStopWatch.Start();
            // The shallow refresh re-reads tools and tolerance and resets each pocket's Issued and
            // Wrong from the database, so detection starts from current records; false means no
            // drawer data or incomplete training.
            var drawerTrained = ShallowRefreshCachedDataForDrawer(drawerNumber, drawerCache);
            mStopWatch.Stop();
            Log.Write($"refreshing cache took {mStopWatch.ElapsedMilliseconds} msecs");
            // An untrained drawer shows a message and moves straight to the next queued entry,
            // with no completion event published for it.
            if (!drawerTrained)
            {
                Log.Write("No valid training signature, skipping tool detection");
                new MessageOverlayVM($"{GUIStrings.Drawer} {drawerNumber}: {GUIStrings.TrainingRequired}", mInfo).Launch();
                ProcessNextDetectionQueueEntry();
                return;
            }

            // Run level 1 detection algorithm
            mStopWatch.Reset();
            mStopWatch.Start();
            // Sized from the number of signatures in the summary and the number of pockets in the
            // cache.
            PocketStateDetection detectionObject = new PocketStateDetection(reportedData.Signatures.Count, drawerCache.Count);
            bool enableZoomIdDetection = mInfo.DeviceParameters.ZoomIDEnabled;
            foreach (ToolDetectData data in drawerCache)
            {
                PocketStateDetection.PocketScoreData detailedScoreData;
                // Each pocket is scored independently; if scoring throws, the error is logged and
                // the pocket is marked Wrong with no colour tag, so the rest of the drawer still
                // gets results.
                try
                {
                    data.DetectionResult = detectionObject.FindPocketDetectedState(data.PocketData, reportedData, mNumCamerasInSystem, enableZoomIdDetection, out detailedScoreData);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    data.DetectionResult = new PocketStateDetection.PocketDetectionData()
                                           {
                                               State    = PocketStateDetection.DetectedState.Wrong,
                                               ColorTag = null
                                           };
                }
            }

            mStopWatch.Stop();
            Log.Write(detectionObject.LogInfo);
            Log.Write($"detection level 1 took {mStopWatch.ElapsedMilliseconds} msecs");

            // Run level 2 detection algorithm
            mStopWatch.Reset();
            mStopWatch.Start();
            // Level 2 works on the whole drawer at once, after every pocket has a level 1 result.
            ToolDetectorIntermediateProcessor.DetermineDetectionLevel2(drawerCache);
            mStopWatch.Stop();
            Log.Write($"detection level 2 took {mStopWatch.ElapsedMilliseconds} msecs");

            // Passing true marks the post-drawer-close flow, which changes which pockets count as
            // needing verification and which pockets the other-user prompt considers.
            ConfirmToolDetectionResults(drawerNumber, drawerCache, true);
        }

        /// <summary>
        /// Re-runs confirmation for a drawer without a new detection, using the cache's current
        /// flags. It does not enqueue: if any processing is active the request is logged and
        /// dropped. Once started, the chain ends in ProcessNextDetectionQueueEntry, which also
        /// handles any summaries queued meanwhile.
        /// </summary>
        public void ConfirmToolsForDrawer(int drawerNumber, bool includeActiveStatuses = false, bool includeAllUsersActiveStatus = false)
        {
            Log.Write($"Requested re-confirm for drawer {drawerNumber}");
            var   startProcess = false;
            lock (mDetectionLockObject)
            {
                if (!mDetectionProcessActive)
                {
                    mDetectionProcessActive = true;
                    startProcess            = true;
                }
            }
           
            if (!startProcess)
            {
                Log.Write("Detection process was already active when request was made.  Request denied");
                return;
            }
            
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ConfirmToolsForDrawer, mInfo, () =>
                                                                                                     {
                                                                                                         List<ToolDetectData> drawerCache = GetValidCacheForDrawerNumber(drawerNumber);
                                                                                                         // If the drawer lacks drawer data or valid training,
                                                                                                         // confirmation is skipped and the queue is advanced
                                                                                                         // so mDetectionProcessActive is released.
                                                                                                         if (ShallowRefreshCachedDataForDrawer(drawerNumber, drawerCache))
                                                                                                         {
                                                                                                             ConfirmToolDetectionResults(drawerNumber, drawerCache, false, includeActiveStatuses, includeAllUsersActiveStatus);
                                                                                                         }
                                                                                                         else
                                                                                                         {
                                                                                                             ProcessNextDetectionQueueEntry();
                                                                                                         }
                                                                                                     }, ProcessNextDetectionQueueEntry);
        }

        /// <summary>
        /// First settles whatever can be settled automatically, then decides whether the manual
        /// resolution overlay is needed; either way the chain continues toward the other-user
        /// return prompt.
        /// </summary>
        private void ConfirmToolDetectionResults(int drawerNumber, List<ToolDetectData> drawerCache, bool isPostDrawerClose, bool includeActiveStatuses = false, bool includeAllUsersActiveStatus = false)
        {
            mStopWatch.Reset();
            mStopWatch.Start();
            // Auto-resolution changes Issued and Confirmed in the cache and returns only the
            // groups it could not settle for the current employee.
            List<ToolConfirmSet> setsNeedingManualConfirm = AutoResolveUnconfirmedPockets(drawerCache, mInfo.CurrentEmployee.Id); 
            mStopWatch.Stop();
            Log.Write($"{nameof(AutoResolveUnconfirmedPockets)} took {mStopWatch.ElapsedMilliseconds} msecs");

            List<ToolDetectData> toolsNeedingVerify;
            // After a close, only pending issue or return verifications count; on a re-confirm the
            // drawer-open selector is used with needsVerifyOnly true, so plain unconfirmed pockets
            // are left to the auto-resolution sets.
            if (isPostDrawerClose)
            {
                toolsNeedingVerify = drawerCache.Where(t => (t.RequiresVerifyToReturn && !t.ReturnVerified) || (t.RequiresVerifyToIssue && !t.IssueVerified)).ToList();
            }
            else
            {
                toolsNeedingVerify = GetToolsNeedingConfirmVerifyAtDrawerOpen(drawerCache, true, includeAllUsersActiveStatus).ToList();
            }
            
            // The include flags force the overlay even with nothing to resolve, so a re-confirm
            // can review active statuses; cancelProcess always starts as false here.
            if ((setsNeedingManualConfirm.Count > 0) || (toolsNeedingVerify.Count > 0) || includeActiveStatuses || includeAllUsersActiveStatus)
            {
                ManualResolveUnconfirmPockets(drawerNumber, setsNeedingManualConfirm, toolsNeedingVerify, drawerCache, isPostDrawerClose, false, includeActiveStatuses, includeAllUsersActiveStatus);
            }
            else
            {
                HandleReturnOtherUsersToolsPrompt(drawerNumber, drawerCache, isPostDrawerClose, false);
            }
        }

        /// <summary>
        /// Optional prompt asking whether the user is returning tools issued to others. It runs
        /// only when not cancelled and the device config enables it; when the prompter is created
        /// the chain continues in its callback, otherwise it goes straight to the clear-status
        /// step.
        /// </summary>
        private void HandleReturnOtherUsersToolsPrompt(int drawerNumber, List<ToolDetectData> drawerCache, bool isPostDrawerClose, bool cancelProcess)
        {
            var promptForReturnOtherToolsDisplayed = false;
            
            if (!cancelProcess && mInfo.DeviceConfig.ReturnOthersToolPrompt)
            {
                // Candidates are pockets confirmed as returned, or on a re-confirm flagged for
                // other-user reconfirmation, that were not manually confirmed, whose tool is
                // issued in the database to someone other than the current employee and has no
                // colour tag.
                List<ToolDetectData> needsConfirmReturnForOtherUsers =
                    drawerCache.Where(p => ((!p.Issued && p.Confirmed) || (p.OtherUserToolReConfirm && !isPostDrawerClose)) &&
                                           !p.ManuallyConfirmed &&
                                           p.ToolData.IsIssued &&
                                           !p.ToolData.IsIssuedForEmployee(mInfo.CurrentEmployee.Id) &&
                                           !p.ToolData.ToolInfo.ColorTag.HasValue)
                               .ToList();

                if (needsConfirmReturnForOtherUsers.Count > 0)
                {
                    promptForReturnOtherToolsDisplayed = true;
                    Log.Write("Asking user if they are returning tools for other user(s)");
                    // The callback receives the answer and a hard-cancel flag, which is forwarded
                    // as cancelProcess.
                    new ReturnOtherUsersToolPrompter(mInfo, drawerNumber, mDrawerChangeEventProvider, needsConfirmReturnForOtherUsers,
                                                     (accepted, hardCanceled) => OnReturnOtherUsersToolPromptResult(accepted, drawerNumber, needsConfirmReturnForOtherUsers, drawerCache, isPostDrawerClose, hardCanceled));
                }
            }
            
            if (!promptForReturnOtherToolsDisplayed)
            {   
                HandleClearSpecialStatusesAtReturnPrompt(drawerNumber, drawerCache, isPostDrawerClose, cancelProcess);
            }
        }
        
        /// <summary>
        /// Applies the user's answer to every prompted tool, logs an event for each accepted return
        /// and continues to the clear-status step under the error handler.
        /// </summary>
        private void OnReturnOtherUsersToolPromptResult(bool accept, int drawerNumber, List<ToolDetectData> promptTools, List<ToolDetectData> drawerCache, bool isPostDrawerClose, bool cancelProcess)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.HandleReturnOtherUsersToolsPrompt, mInfo, () =>
                                                                                                                 {
                                                                                                                     List<WcfEventLog> eventLogs = new List<WcfEventLog>();
                                                                                                                     DateTime          timeNow   = DateTime.UtcNow;
                                                                                                                     foreach (ToolDetectData ptd in promptTools)
                                                                                                                     {
                                                                                                                         // The last station id is read through
                                                                                                                         // null-conditional access and may be null.
                                                                                                                         int? lastUserStationId = ptd.ToolData.IssuedTool?.IssuedTool?.LocationId;
                                                                                                                         if (accept)
                                                                                                                         {
                                                                                                                             // Accepting confirms the return and clears both
                                                                                                                             // other-user flags; on a re-confirm Issued is also
                                                                                                                             // cleared, since the re-confirm filter admits
                                                                                                                             // pockets still marked Issued.
                                                                                                                             ptd.Confirmed                    = true;
                                                                                                                             ptd.OtherUserToolReConfirm       = false;
                                                                                                                             ptd.NotConfirmedReturnForOtherUser = false;
                                                                                                                             if (!isPostDrawerClose)
                                                                                                                             {
                                                                                                                                 ptd.Issued = false;
                                                                                                                             }
                                                                                                                             eventLogs.Add(ToolConfirmationLogBuilder.ReturnOthersToolConfirmed(mInfo.EventInfo, timeNow,
                                                                                                                                                                                                ptd.ToolData.IssuedTool.IssuedTool.EmployeeId,
                                                                                                                                                                                                ptd.ToolData.Id,
                                                                                                                                                                                                ptd.ToolData.ToolInfo.HomeLocationID,
                                                                                                                                                                                                ptd.ToolData.Drawer,
                                                                                                                                                                                                lastUserStationId,
                                                                                                                                                                                                ptd.ToolData.IssuedTool.IssuedTool.GenericId,
                                                                                                                                                                                                ptd.ToolData.IssuedTool.IssuedTool.WorkOrder));
                                                                                                                         }
                                                                                                                         else
                                                                                                                         {
                                                                                                                             // Declining leaves the pocket unconfirmed and
                                                                                                                             // flagged, so FinalizeDrawerDetectionProcessing will
                                                                                                                             // not return the tool, and session finalization
                                                                                                                             // later records ReturnNotConfirmed for it if it is
                                                                                                                             // still issued.
                                                                                                                             ptd.Confirmed                    = false;
                                                                                                                             ptd.OtherUserToolReConfirm       = true;
                                                                                                                             ptd.NotConfirmedReturnForOtherUser = true;
                                                                                                                         }
                                                                                                                     }
                                                                                                                     if (eventLogs.Count > 0)
                                                                                                                     {
                                                                                                                         // Accepted-return events are saved together, and
                                                                                                                         // only when there is at least one.
                                                                                                                         mInfo.SaveEventLogsToDatabase(eventLogs);
                                                                                                                     }
                                                                                                                     
                                                                                                                     HandleClearSpecialStatusesAtReturnPrompt(drawerNumber, drawerCache, isPostDrawerClose, cancelProcess);
                                                                                                                 }, ProcessNextDetectionQueueEntry);
        }
        /// <summary>
        /// Optional prompt to clear statuses flagged for clearing at return. It considers tools
        /// issued in the database that pass the same returned-or-reconfirm test as the other-user
        /// prompt and have an active status whose type asks for this prompt. The overlay opens only
        /// if the user may clear at least one listed status; otherwise completion runs directly.
        /// </summary>
        private void HandleClearSpecialStatusesAtReturnPrompt(int drawerNumber, List<ToolDetectData> drawerCache, bool isPostDrawerClose, bool cancelProcess)
        {
            var promptForClearStatusesDisplayed = false;
            if (!cancelProcess)
            {
                var changed = drawerCache
                              .Where(p => p.ToolData.IsIssued &&
                                          ((!p.Issued && p.Confirmed) || (p.OtherUserToolReConfirm && !isPostDrawerClose)) &&
                                          p.ToolData.ToolStatusesCollection.Any(ts => ts.StatusType.ReturnClearPrompt && ts.IsActive))
                              .Select(p => p.ToolData)
                              .ToList();

                // The current employee's permissions at this device decide HasPermissionToClear on
                // each entry.
                List<ClearStatusPromptDisplay> promptList = ClearStatusAtReturnPromptVM.BuildStatusClearPromptListFromReturnedTools(changed, mInfo.CurrentEmployeePermissionsAtDevice);
                if (promptList.Any(p => p.HasPermissionToClear))
                {
                    promptForClearStatusesDisplayed = true;
                    Log.Write("Prompting user to clear flagged statuses at tool return");
                    new ClearStatusAtReturnPromptVM(mInfo, promptList
                                                          , (x => OnClearStatusAtReturnPromptResult(x, drawerNumber, drawerCache, isPostDrawerClose, promptList))
                                                          ).Launch();
                }
            }

            if (!promptForClearStatusesDisplayed)
            {
                // If not showing the prompt for updated tools, perform final processing here
                CompleteToolDetectionProcessing(drawerNumber, drawerCache, isPostDrawerClose, cancelProcess);
            }
        }

        /// <summary>
        /// Completes the drawer, treating a cancelled overlay finish as cancelProcess, and then
        /// disposes the prompt entries. Because completion ends by starting the next queue entry,
        /// the next drawer's processing can begin before the disposal loop runs.
        /// </summary>
        private void OnClearStatusAtReturnPromptResult(OverlayFinishTypes finishType, int drawerNumber, List<ToolDetectData> drawerCache, bool isPostDrawerClose, List<ClearStatusPromptDisplay> promptList)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.HandleClearSpecialStatusesAtReturnPrompt, mInfo, () => CompleteToolDetectionProcessing(drawerNumber, drawerCache, isPostDrawerClose, finishType.IsCancelled()), ProcessNextDetectionQueueEntry);

            // Do some cleanup on view-models being used
            foreach (ClearStatusPromptDisplay cps in promptList)
            {
                cps.Dispose();
            }
        }
        
        /// <summary>
        /// Handler for both invalidation events; it only marks the drawer stale, and the rebuild
        /// happens on the next GetValidCacheForDrawerNumber. Drawer numbers start at 1.
        /// </summary>
        private void InvalidateCacheForDrawerNumber(int drawerNumber)
        {
            mAllDrawerDataCacheIsValid[drawerNumber - 1] = false;
        }
        
        /// <summary>
        /// Builds caches for drawers 1 to 14 over one connection, reading the drawer data list,
        /// signature store and pallets once and sharing them across drawers. Untrained drawers get
        /// an empty list but are still marked valid, so they are not rebuilt until invalidated.
        /// </summary>
        private void InitializeCacheAllDrawers()
        {
            // This count sizes both arrays, and every later index is drawer number minus one, so
            // drawer numbers outside 1 to 14 throw IndexOutOfRangeException.
            int numDrawers           = 14;
            mAllDrawerDataCache        = new List<ToolDetectData>[numDrawers];
            mAllDrawerDataCacheIsValid = new bool[numDrawers];
            
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                List<WcfDrawerData> trainingStates         = new DrawerDataDb(connection).GetListOfAll();
                Log.Write(string.Join("\n", trainingStates.Select(ts => ts.LogInfo())));
                PocketSignaturesDb  sigDb                  = new PocketSignaturesDb(connection, mInfo.DeviceLocation.Id);
                WcfPalletGetter     palletGetter           = new WcfPalletGetter(connection);
                for (int i = 1; i <= numDrawers; i++)
                {
                    mAllDrawerDataCache[i-1] = GetCacheRefreshForDrawer(connection, i, sigDb, palletGetter, trainingStates, false);
                    mAllDrawerDataCacheIsValid[i-1] = true;
                }
            }
        }

        /// <summary>
        /// Opens its own connection and builds a fresh pocket list for one drawer; with
        /// getUntrainedCache true the list is built even when training is incomplete. This method
        /// does not store the result in the cache.
        /// </summary>
        public List<ToolDetectData> GetCacheRefreshForDrawer(int drawerNumber, bool getUntrainedCache = false)
        {
            List<ToolDetectData> newCacheData;
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                newCacheData = GetCacheRefreshForDrawer(connection, drawerNumber
                                                      , new PocketSignaturesDb(connection, mInfo.DeviceLocation.Id)
                                                      , new WcfPalletGetter(connection)
                                                      , new DrawerDataDb(connection).GetListOfAll()
                                                      , getUntrainedCache);
            }

            return newCacheData;
        }
        
        /// <summary>
        /// Builds a ToolDetectData for each stored pocket signature of a trained drawer, or of any
        /// drawer when forced, links pallet relations, then runs the shallow refresh to attach tool
        /// records.
        /// </summary>
        private List<ToolDetectData> GetCacheRefreshForDrawer(DbConnection dbConnection, int drawerNumber, PocketSignaturesDb sigDb, WcfPalletGetter palletGetter, List<WcfDrawerData> trainingStates, bool getEvenIfNotTrained)
        {
            bool drawerTrained = false;
            // A drawer missing from the training list counts as untrained.
            WcfDrawerData cachedState = trainingStates.FirstOrDefault(ts => ts.DrawerNumber == drawerNumber);
            if (cachedState != null)
            {
                drawerTrained = cachedState.ValidCameraTraining && cachedState.ValidSignatureTraining;
            }
            
            if (drawerTrained || getEvenIfNotTrained)
            {
                List<WcfPocketSignature> pocketSigs         = sigDb.GetListForDrawer(drawerNumber);
                List<WcfPallet>          drawerPallets      = palletGetter.FilterByDrawerNumber(drawerNumber);
                List<ToolDetectData>     drawerCacheRefresh = new List<ToolDetectData>(pocketSigs.Count);
                foreach (WcfPocketSignature pocketSig in pocketSigs)
                {
                    ToolDetectData cache = new ToolDetectData()
                                           {
                                               PocketData = SignatureSerializer.DeserializeFromString(pocketSig.Signature, pocketSig.PocketID)
                                           };
                    // A pocket belongs to a pallet when it matches either the pallet pocket or the
                    // tool pocket of a pallet row; both kinds get PalletParentId set to the pallet
                    // pocket, and only the pallet pocket itself gets IsPallet. For a row with
                    // pallet pocket 10 and tool pocket 11, pocket 10 is the pallet and pocket 11
                    // has parent 10.
                    WcfPallet palletInfo = drawerPallets.FirstOrDefault(pi => (pocketSig.PocketID == pi.PalletPocketID) || (pocketSig.PocketID == pi.ToolPocketID));
                    if (palletInfo != null)
                    {
                        cache.PalletParentId = palletInfo.PalletPocketID;
                        if (pocketSig.PocketID == palletInfo.PalletPocketID)
                        {
                            cache.IsPallet = true;
                        }
                    }
                    drawerCacheRefresh.Add(cache);
                }

                // Attaches tool records and the issued and wrong flags to the new entries before
                // the list is returned.
                ShallowRefreshCachedDataForDrawer(drawerNumber, drawerCacheRefresh, getEvenIfNotTrained);
                return drawerCacheRefresh;
            }
    
            // Untrained drawers yield an empty list, so detection for them processes no pockets.
            return new List<ToolDetectData>(0);
        }

        /// <summary>
        /// Returns the cached list for a drawer, first replacing it with a full database rebuild if
        /// marked stale; callers change the returned entries in place.
        /// </summary>
        private List<ToolDetectData> GetValidCacheForDrawerNumber(int drawerNumber)
        {
            if (!mAllDrawerDataCacheIsValid[drawerNumber - 1])
            {
                Log.Write($"Stale drawer cache for drawer {drawerNumber}.  Performing full refresh");
                mAllDrawerDataCache[drawerNumber - 1] = GetCacheRefreshForDrawer(drawerNumber);
                mAllDrawerDataCacheIsValid[drawerNumber - 1] = true;
            }
            return mAllDrawerDataCache[drawerNumber - 1];
        }
        
        /// <summary>
        /// Updates an existing pocket list in place from the database and reports whether the
        /// drawer is usable. It returns false when no drawer data row exists, or, unless forced,
        /// when camera or signature training is invalid.
        /// </summary>
        private bool ShallowRefreshCachedDataForDrawer(int drawerNumber, List<ToolDetectData> drawerCache, bool getEvenIfNotTrained = false)
        {
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                WcfDrawerData trainingState = new DrawerDataDb(connection).GetByDrawerNumber(drawerNumber);
                if (trainingState == null)
                {
                    Log.Write($"No drawer data recorded for drawer {drawerNumber}");
                    return false;
                }

                if (!getEvenIfNotTrained)
                {
                    if (!trainingState.ValidCameraTraining || !trainingState.ValidSignatureTraining)
                    {
                        Log.Write(trainingState.LogInfo());
                        return false;
                    }
                }
                
                PocketSignaturesDb sigDb                  = new PocketSignaturesDb(connection, mInfo.DeviceLocation.Id);
                // Detection tolerance is read from this device's record and applied to every
                // pocket's signature cache.
                int                toolDetectionTolerance = new WcfDeviceGetter(connection).GetByPrimaryKey(mInfo.Device.SerialNumber).DetectionTolerance;

                List<ToolDisplay> toolsForDrawer = new ToolDisplayGetter(connection, mInfo.UserDefinedFieldCache).FilterByDrawerNumber(drawerNumber);
                foreach (ToolDetectData sig in drawerCache)
                {
                    try
                    {
                        sigDb.RefreshCache(sig.PocketData.Cache, toolDetectionTolerance);
                        // First throws when no tool in the drawer has this pocket id; that and any
                        // other failure in the loop is logged and rethrown as a
                        // ToolControlException naming the pocket, which ends the refresh.
                        sig.ToolData = toolsForDrawer.First(t => t.PocketInfo.ID == sig.PocketData.Cache.PocketID);
                        ToolCallbacks.AddCallbacks(mInfo, sig.ToolData);
                        // Issued and Wrong are reset from the database state here, replacing any
                        // values left by earlier processing.
                        sig.Issued = sig.ToolData.IsIssued;
                        sig.Wrong  = sig.ToolData.GetToolStatusDisplay(ToolStatuses.Incorrect) != null;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.ProcessingFailure, ConditionLocations.ShallowRefreshCachedDataForDrawer, $"no tool for pocket id: {sig?.PocketData?.Cache?.PocketID}"));
                    }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Final step of each drawer chain: a cancel only logs a warning, since finalization still
        /// runs; the completion event then carries the success flag, and the queue advances.
        /// </summary>
        private void CompleteToolDetectionProcessing(int drawerNumber, List<ToolDetectData> drawerCache, bool isPostDrawerClose, bool cancelProcess)
        {
            if (cancelProcess)
            {
                Log.Write(Log.Type.WARNING, "Detection process dialog was cancelled by event");
            }
            // Finalize results
            mStopWatch.Reset();
            mStopWatch.Start();
            bool drawerDataSuccessfullyProcessed = FinalizeDrawerDetectionProcessing(drawerNumber, drawerCache, isPostDrawerClose, out bool toolIssuedOrReturned);
            mStopWatch.Stop();
            Log.Write($"finalizing detection results {mStopWatch.ElapsedMilliseconds} msecs");
            
            mInfo.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Publish(new ToolBoxDrawerProcessingCompleteEventData(drawerNumber, drawerDataSuccessfullyProcessed, isPostDrawerClose, toolIssuedOrReturned));
            
            ProcessNextDetectionQueueEntry();
        }

        /// <summary>
        /// Groups the drawer's pockets by master tool and settles pockets that are neither
        /// confirmed nor issued, returning groups that need the user. Candidates are pockets
        /// without a colour tag that are issued or unconfirmed. Each branch either removes the
        /// current pocket or clears the pending list, so the loop ends.
        /// </summary>
        private List<ToolConfirmSet> AutoResolveUnconfirmedPockets(List<ToolDetectData> drawerDetectionResults, int employeeId)
        {
            var resolveSet = new List<ToolConfirmSet>();
            
            var groupsByPartId = drawerDetectionResults.GroupBy(ddr => ddr.ToolData.MasterTool.Id);

            foreach (var toolGroup in groupsByPartId)
            {
                List<ToolDetectData> pocketGroup            = toolGroup.ToList();
                List<ToolDetectData> pocketsNeedingConfirm  = pocketGroup.Where(p => !p.Confirmed && !p.Issued).ToList(); // all tools that are currently not issued and are not confirmed
                if (pocketsNeedingConfirm.Count > 0)
                {
                    // Candidates can include the pending pockets themselves, since those are
                    // unconfirmed.
                    List<ToolDetectData> confirmedPockets = pocketGroup.Where(p => (p.Issued || !p.Confirmed) && !p.ToolData.ToolInfo.ColorTag.HasValue).ToList(); // all tools without color tag that are currently issued or are not confirmed
                    
                    while (pocketsNeedingConfirm.Count > 0)
                    {
                        ToolDetectData current = pocketsNeedingConfirm[0];

                        // With a single candidate there is nothing to choose, so each pending
                        // pocket is confirmed as returned in turn.
                        if (confirmedPockets.Count == 1)
                        {
                            current.Issued = false;
                            current.Confirmed = true;
                            pocketsNeedingConfirm.Remove(current);
                            continue;
                        }

                        // Candidates the current employee could be returning: tools issued to them
                        // or not issued at all.
                        var availablePocketsForEmployee = confirmedPockets.Where(rc => rc.ToolData.IsIssuedForEmployee(employeeId) || !rc.ToolData.IsIssued).ToList();
                        
                        // if this employee has at least as many pocket options as there are pockets needing confirm
                        if (pocketsNeedingConfirm.Count <= availablePocketsForEmployee.Count)
                        {
                            // if none of the pocket options for this employee are unique legacy tools
                            if (availablePocketsForEmployee.All(uic => uic.ToolData.IsNotUniqueLegacy()))
                            {
                                // confirm as returned all unconfirmed pockets that are not issued or are issued to this employee
                                foreach (var p in pocketsNeedingConfirm.Where(p => !p.ToolData.IsIssued || p.ToolData.IsIssuedForEmployee(employeeId)).ToList())
                                {
                                    // For example, with two pending pockets and three employee
                                    // candidates, all non-unique, pending pockets whose tool is
                                    // unissued or issued to this employee are confirmed first and
                                    // removed from every list, so they are not reused as swap
                                    // targets.
                                    p.Issued    = false;
                                    p.Confirmed = true;
                                    
                                    availablePocketsForEmployee.Remove(p);
                                    confirmedPockets.Remove(p);
                                    pocketsNeedingConfirm.Remove(p);
                                }
                                
                                // swap any remaining unconfirmed pockets with pockets available to this employee and confirm them as returned
                                foreach (ToolDetectData t in pocketsNeedingConfirm)
                                {
                                    // Each remaining pending pocket is swapped with the first
                                    // unused employee candidate and confirmed; the count test
                                    // above, kept true by the removals, leaves enough candidates.
                                    ToolDetectData confirmedPocket = availablePocketsForEmployee.First();
                                
                                    t.SwapPockets(confirmedPocket);
                                    t.Issued    = false;
                                    t.Confirmed = true;
                                    availablePocketsForEmployee.Remove(confirmedPocket);
                                }
                                pocketsNeedingConfirm.Clear();
                            }
                            else // unique legacy tools - add to set for manual selection (user chooses what tools are being returned)
                            {
                                // Unique legacy candidates need the user to pick which tool came
                                // back, so the whole pending list goes to manual resolution with
                                // the employee's candidates.
                                resolveSet.Add(new ToolConfirmSet()
                                               {
                                                   HasUnique = true,
                                                   ReturnCandidates = availablePocketsForEmployee, 
                                                   PocketsNeedingConfirm   = pocketsNeedingConfirm.ToList(),
                                                   HasOtherUsers=false
                                               });
                                pocketsNeedingConfirm.Clear();
                            }
                        }
                        else // more pockets need confirm than this employee has options, so other users are involved
                        {
                            // More pending pockets than the employee has candidates means other
                            // users' tools are involved.
                            if (confirmedPockets.All(uic => uic.ToolData.IsNotUniqueLegacy()))
                            {
                                // When pending and candidate counts match, every candidate is
                                // being returned, so all are confirmed.
                                if (pocketsNeedingConfirm.Count == confirmedPockets.Count)
                                {
                                    // no choice is possible, so confirm all as returned
                                    foreach (ToolDetectData t in pocketsNeedingConfirm)
                                    {
                                        t.Issued    = false;
                                        t.Confirmed = true;
                                    }
                                    pocketsNeedingConfirm.Clear();
                                }
                                else
                                {
                                    // Takes the issued employee of the first pending pocket whose
                                    // tool is issued, or -1 when there is none; if every candidate
                                    // belongs to that employee, all pending pockets are confirmed,
                                    // otherwise the group goes to manual resolution with all
                                    // candidates.
                                    int firstEmployeeId = (pocketsNeedingConfirm.FirstOrDefault(pnc => pnc.ToolData.IsIssued)?.ToolData.IssuedTool.Employee.Id) ?? -1;
                                    if (confirmedPockets.All(p => p.ToolData.IsIssuedForEmployee(firstEmployeeId)))
                                    {
                                        // all pocket options belong to the same employee, so confirm all as returned
                                        foreach (ToolDetectData t in pocketsNeedingConfirm)
                                        {
                                            t.Issued    = false;
                                            t.Confirmed = true;
                                        }
                                        pocketsNeedingConfirm.Clear();
                                    }
                                    else // pocket options are issued to several users - add to manual confirm
                                    {
                                        resolveSet.Add(new ToolConfirmSet()
                                                       {
                                                           HasUnique               = false,
                                                           ReturnCandidates        = confirmedPockets,
                                                           PocketsNeedingConfirm   = pocketsNeedingConfirm.ToList(),
                                                           HasOtherUsers           = true
                                                       });
                                        pocketsNeedingConfirm.Clear();
                                    }
                                }
                            }
                            else
                            {
                                // Unique legacy candidates with other users involved go to manual
                                // selection with all candidates.
                                resolveSet.Add(new ToolConfirmSet() {
                                                   HasUnique               = true, 
                                                   ReturnCandidates        = confirmedPockets,
                                                   PocketsNeedingConfirm   = pocketsNeedingConfirm.ToList(),
                                                   HasOtherUsers           = true
                                               });
                                pocketsNeedingConfirm.Clear();
                            }
                        }
                    }
                }
            }

            return resolveSet;
        }

        /// <summary>
        /// Creates the manual resolution overlay, whose callback continues the chain; the full
        /// drawer list is passed only when statuses are force-validated. With cancelProcess true it
        /// skips the overlay and carries the cancellation forward.
        /// </summary>
        private void ManualResolveUnconfirmPockets(int drawerNumber, List<ToolConfirmSet> setsNeedingManualConfirm, List<ToolDetectData> toolsNeedingVerify, List<ToolDetectData> drawerCache, bool isPostDrawerClose, bool cancelProcess, bool forceValidateOfUndefinedStatuses = false, bool forceValidateAllUsers = false)
        {
            if (!cancelProcess)
            {
                new ManualResolveUnconfirmedPocketsVM(drawerNumber, setsNeedingManualConfirm, toolsNeedingVerify, mInfo, mDrawerChangeEventProvider, (x => OnManualResolveUnconfirmedPocketsResult(drawerNumber, drawerCache, isPostDrawerClose, x)), (forceValidateOfUndefinedStatuses || forceValidateAllUsers) ? drawerCache : null, forceValidateAllUsers);
            }
            else
            {
                HandleReturnOtherUsersToolsPrompt(drawerNumber, drawerCache, isPostDrawerClose, cancelProcess);
            }
        }

        /// <summary>
        /// Overlay callback; its boolean is forwarded as cancelProcess to the other-user prompt
        /// step under the error handler.
        /// </summary>
        private void OnManualResolveUnconfirmedPocketsResult(int drawerNumber, List<ToolDetectData> drawerCache, bool isPostDrawerClose, bool cancelProcess)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnManualResolveUnconfirmedPocketsResult, mInfo,
                                                    () =>
                                                    {
                                                        HandleReturnOtherUsersToolsPrompt(drawerNumber, drawerCache, isPostDrawerClose, cancelProcess);
                                                    }, ProcessNextDetectionQueueEntry);
        }

        /// <summary>
        /// Writes resolved pocket states to the tool records. A pocket marked Issued whose tool is
        /// not issued gets issued; a pocket not Issued whose tool is issued is returned only if
        /// confirmed and, where required, verified, otherwise the drawer is reported unsuccessful.
        /// Wrong pockets get the Incorrect status and their regions are shown, while others have it
        /// cleared.
        /// </summary>
        private bool FinalizeDrawerDetectionProcessing(int drawerNumber, List<ToolDetectData> drawerCache, bool isPostDrawerClose, out bool toolIssuedOrReturned)
        {
            DateTime timeNow                          = DateTime.UtcNow;
            bool     drawerDataSuccessfullyProcessed  = true;
            toolIssuedOrReturned  = false;
            bool     wrongToolDetected                = false;
            List<WcfRoi> wrongRois = new List<WcfRoi>();
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                WcfRoiGetter roiGetter = new WcfRoiGetter(connection);
                foreach (ToolDetectData ddr in drawerCache)
                {
                    if (ddr.Issued)
                    {
                        if (!ddr.ToolData.IsIssued)
                        {
                            toolIssuedOrReturned = true;
                            // When ClearNeedsConfirmIfIssued is set and a NeedsConfirm status
                            // exists, the employee in the status's Info, or the current employee
                            // when Info is empty, receives the issue and the status is cleared;
                            // Info 42 issues to employee 42.
                            if (ddr.ClearNeedsConfirmIfIssued)
                            {
                                var status = ddr.ToolData.GetToolStatusDisplay(ToolStatuses.NeedsConfirm);
                                if (status != null)
                                {
                                    var info = status.ToolStatus.Info;
                                    var otherUserId = info.HasValue ? info.GetValueOrDefault() : mInfo.CurrentEmployee.Id;
                                    status.Clear();

                                    ddr.ToolData.IssueOne(new WcfEmployee() { Id = otherUserId }, mInfo.EventInfo, ddr.IssueVerified);
                                }
                                else
                                {
                                    ddr.ToolData.IssueOne(mInfo.CurrentEmployee, mInfo.EventInfo, ddr.IssueVerified);
                                }
                            }
                            else
                            {
                                ddr.ToolData.IssueOne(mInfo.CurrentEmployee, mInfo.EventInfo, ddr.IssueVerified);
                            }
                            // Issue verification flags are reset only after an actual issue.
                            ddr.IssueVerified = false;
                            ddr.RequiresVerifyToIssue = false;
                        }
                    }
                    else
                    {
                        if (ddr.ToolData.IsIssued)
                        {
                            toolIssuedOrReturned = true;
                            if (ddr.Confirmed)
                            {
                                // A confirmed return still waits when verification is required and
                                // not given.
                                if (!ddr.RequiresVerifyToReturn || ddr.ReturnVerified)
                                {
                                    ddr.ToolData.Return(ddr.ReturnVerified);
                                    ddr.ToolData.GetToolStatusDisplay(ToolStatuses.NeedsConfirm)?.Clear();
                                    ddr.ReturnVerified = false;
                                    ddr.RequiresVerifyToReturn = false;
                                }
                                else
                                {
                                    drawerDataSuccessfullyProcessed = false;
                                    Log.Write($"Not returning tool id {ddr.ToolData.ToolInfo.ID} ({ddr.ToolData.MasterTool.PartNumber}) since it was not verified");
                                }
                            }
                            else
                            {
                                drawerDataSuccessfullyProcessed = false;
                                Log.Write($"Not returning tool id {ddr.ToolData.ToolInfo.ID} ({ddr.ToolData.MasterTool.PartNumber}) since it was not confirmed");
                            }
                        }
                    }

                    // ROI rows for wrong pockets are loaded on the open connection for the locator
                    // overlay below.
                    if (ddr.Wrong)
                    {
                        wrongToolDetected = true;
                        ddr.ToolData.ActivateStatus(ToolStatuses.Incorrect, null, null, StatusLogReasons.NoReason);
                        wrongRois.Add(roiGetter.GetByPrimaryKey(ddr.ToolData.PocketInfo.ROIID));
                    }
                    else
                    {
                        ddr.ToolData.GetToolStatusDisplay(ToolStatuses.Incorrect)?.Clear();
                    }

                    // ClearNeedsConfirmIfIssued survives a re-confirm but is cleared after a
                    // drawer close.
                    if (isPostDrawerClose)
                    {
                        ddr.ClearNeedsConfirmIfIssued = false;
                    }
                }
            }
            if (wrongToolDetected)
            {
                // The sound file index is offset by drawer: drawer 1 plays the base
                // incorrect-at-close sound and drawer 3 the one two after it.
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.FRToolboxIncorrectAtClose + drawerNumber - 1));
                new ToolboxOverlayEventWrapper(new ToolLocatorVM(mInfo, wrongRois, drawerNumber, mInfo.Device.SerialNumber, $"{GUIStrings.Incorrect} {GUIStrings.Tool}", false, true), mInfo, mDrawerChangeEventProvider, null, true, false, false, true, false, true);
            }
            
            // Every tool whose record changed from the issues, returns or status changes above
            // goes into both the summary overlay and the update.
            List<WcfToolChangeUpdate> updates = drawerCache.Where(ddr => ddr.ToolData.IsChanged)
                                                           .Select(ddr => ddr.ToolData.WcfUpdate(timeNow, mInfo.CurrentEmployee))
                                                           .ToList();

            // The summary overlay is launched even when there are no updates, and before the save
            // below runs.
            SessionSummaryFactory.CreateToolIssueSessionSummaryVM(updates, mInfo, null, 5).Launch();
            
            if (updates.Count > 0)
            {
                try
                {
                    // Saved under the current employee's id with the same updater that session
                    // finalization uses.
                    new ToolChangeLocalUpdater(updates, mInfo.EventInfo, mInfo.UserDefinedFieldCache).Execute(mInfo.CurrentEmployee.Id, mInfo.EventManager, mInfo.DbConnectionString, true);
                }
                catch (ToolControlValidationException ex)
                {
                    // Only the alias-training conflict is handled: the user is told to reopen the
                    // drawer. Other validation errors are logged and the drawer is reported as
                    // not successfully processed.
                    if (ex.ValidationErrors.Any(e => (e.Field == FieldTypes.ToolAliasTrainingFlag) && (e.Type == ValidationErrorTypes.ExistsAlready) && (e.ItemId < 100000)))
                    {
                        new MessageOverlayVM(GUIStrings.ToolsUpdatingAfterTraining + "\n" + string.Format(GUIStrings.OpenAndCloseTargetDrawerPrompt, drawerNumber), mInfo, null, 15).Launch();
                        // The sound index uses the same drawer offset as the incorrect-tool sound.
                        mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.FRSystemUpdateSigTrainingAgain + drawerNumber - 1));
                    }
                    else
                    {
                        Log.Write(ex);
                        drawerDataSuccessfullyProcessed = false;
                    }
                }
            }
            return drawerDataSuccessfullyProcessed;
        }
    }
}
