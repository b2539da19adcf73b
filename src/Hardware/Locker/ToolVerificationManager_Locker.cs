/*
 * Runs the tool verifications a locker needs after tool detection: returned tools are checked for
 * return verification first, and issued tools are checked for issue verification only after that
 * step is handled. Overlays, prompts and commit screens all go through one wrapper built with the
 * device info and the hardware's door status interface. Verified tool and verification id pairs
 * and buffered tool change updates are shared state across calls. Finalize merges the buffered
 * updates into the caller's list and clears the verified pairs, so it must run before the next
 * ProcessDetectionResults, which empties the buffer. OnDemandToolsVerification serves tools listed
 * as returned for other users and pre-verify requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDevice.Hardware.Locker.UserControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Verifications;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker
{
    public class ToolVerificationManager_Locker
    {
        private readonly IDeviceInfo mInfo;

        private readonly ToolDisplayGetter mToolDisplayGetter;

        /// <summary>
        /// Each call builds a new LockerOverlayEventWrapper around the given overlay; the wrapper
        /// object itself is not stored.
        /// </summary>
        private readonly Action<AbstractOverlayVM> mOverlayEventWrapper;

        //Need to keep track of return verification declines. If there is a decline,
        //there's no point in requesting the verification again on tool return and closing
        //the drawer.
        private List<int> mPendingReturnsForOtherUsersRequiringVerification = new List<int>();
        /// <summary>
        /// Pairs of tool id and verification id. A tool is skipped by later issue or return
        /// filtering while its pair matches the master tool's current verify value, e.g. (7, 3)
        /// hides tool 7 when its ReturnVerify is 3. Cleared in Finalize.
        /// </summary>
        private readonly List<KeyValuePair<int, int>> mAlreadyVerifiedTools = new List<KeyValuePair<int, int>>();

        /// <summary>
        /// Updates buffered during one detection pass; emptied at the start of each
        /// ProcessDetectionResults and merged by id in Finalize.
        /// </summary>
        private readonly List<WcfToolChangeUpdate> mPendingToolChangeUpdates = new List<WcfToolChangeUpdate>();

        public ToolVerificationManager_Locker(IDeviceInfo info, LockerHardware hardware)
        {
            mInfo = info;

            mToolDisplayGetter = new ToolDisplayGetter();

            mOverlayEventWrapper = overlay => new LockerOverlayEventWrapper(overlay, mInfo, hardware.HardwareLayer.DoorStatusInterface, null, true);
        }

        /// <summary>
        /// Kicks off the verification process. This includes return verification verifications, and issue verifications.
        /// Shows the overlays as needed if verifications are needed.
        /// </summary>
        /// <param name="results">The results from the tool detection.</param>
        /// <param name="reopenCallback">Callback if the drawer needs to be reopened (ex: Return verification and other user's tools were returned)</param>
        /// <param name="handledCallback">Callback when issues were already handled and the issues need to be committed.</param>
        public void ProcessDetectionResults(ToolProcessor.ToolProcessorResults results, Action reopenCallback, Action handledCallback)
        {
            // Any updates left from an earlier pass that was never finalized are dropped here.
            mPendingToolChangeUpdates.Clear();

            // Issue verification runs only through this continuation, which HandleReturnedTools
            // invokes when no return verification is needed or the user declines it. If the user
            // accepts, the reopen callback runs instead and issues are not verified in this pass.
            HandleReturnedTools(results.ToolsToReturn.Select(t => t.ID), reopenCallback, () =>
            {
                // We've finished verifying returns, assert issues
                VerifyIssuedTools(results.ToolsToIssue.Select(t => t.ID), handledCallback);
            });
        }

        private void VerifyIssuedTools(IEnumerable<int> issuedToolIds, Action callback)
        {
            // The side-effecting Select runs during ToList, so VerificationUpdate_ToolIssued is
            // called once on each tool not already verified, before its candidacy is tested.
            var issuedTools = mToolDisplayGetter
                .FilterByPrimaryKeys(mInfo.DbConnectionString, issuedToolIds)
                .Where(t => !mAlreadyVerifiedTools.Any(pv => pv.Key == t.Id && pv.Value == t.MasterTool.IssueVerify))
                .Select(t =>
                {
                    t.VerificationUpdate_ToolIssued();
                    return t;
                })
                .Where(t => t.IsVerificationBeingIssuedCandidate())
                .Select(t => new VerificationRequest(t, VerificationType.IssueVerification))
                .ToList();

            // The manager receives the requests, the overlay wrapper, a per-tool commit overlay, a
            // per-request result handler and a completion handler; the instance is not kept.
            new ToolVerificationManager(mInfo,
                issuedTools,
                mOverlayEventWrapper,
                tool =>
                {
                    mOverlayEventWrapper(new CommitToolOverlayVM(mInfo, mInfo.CurrentEmployee, tool.Id));
                },
                (request, result) =>
                {
                    // Requests without a verification id are ignored. With an id, the tool is
                    // queued for update whatever the result, but only a true result records the
                    // pair and marks the verification completed.
                    if (request.VerificationId != null)
                    {
                        if (result == true)
                        {
                            mAlreadyVerifiedTools.Add(new KeyValuePair<int, int>(request.ToolId, request.VerificationId.Value));
                            request.Tool.VerificationCompleted(request.VerificationId);
                        }

                        AddToolToPendingUpdateList(request.Tool);
                    }
                },
                _ =>
                {
                    //Finished verifications
                    callback();
                });
        }

        private void HandleReturnedTools(IEnumerable<int> returnedToolIds, Action reopenCallback, Action handledCallback)
        {
            // Same pattern as the issue filter, using ReturnVerify and
            // VerificationUpdate_ToolReturned; the list is materialized once so the dialog answer
            // sees the same tools.
            var needsReturnVerification = mToolDisplayGetter
                .FilterByPrimaryKeys(mInfo.DbConnectionString, returnedToolIds)
                .Where(t => !mAlreadyVerifiedTools.Any(pv => pv.Key == t.Id && pv.Value == t.MasterTool.ReturnVerify))
                .Select(t =>
                {
                    t.VerificationUpdate_ToolReturned();
                    return t;
                })
                .Where(t => t.IsVerificationBeingReturnedCandidate())
                .ToList();

            // If there are tools needing return verifications, show the dialog and wait for the results
            if (needsReturnVerification.Count > 0)
            {
                // An error sound is published before the yes/no prompt about unverified returned
                // tools.
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Error));

                mOverlayEventWrapper(new DialogOverlayVM(LocalizedText.GUIStrings.ReturnedUnverifiedTools,
                    mInfo, mInfo.ErrorHandlerFactory.Get<bool>(ans =>
                    {
                        // On yes, tools not issued to the current employee replace, not extend,
                        // the pending list, which is published before the drawer reopen callback.
                        // handledCallback is not called, so issue verification waits.
                        if (ans)
                        {
                            // Send tools belonging to other users to the other user
                            mPendingReturnsForOtherUsersRequiringVerification = needsReturnVerification.Where(t => !t.IsIssuedForEmployee(mInfo.CurrentEmployee.Id)).Select(t => t.Id).ToList();
                            mInfo.EventManager
                                .GetEvent<Events.ReturnVerificationNeededForOtherUsersToolsEvent>()
                                .Publish(mPendingReturnsForOtherUsersRequiringVerification);
                            reopenCallback();
                        }
                        else
                        {
                            // On no, every tool needing return verification gets a declined event
                            // log, is queued for update, and flow continues to issue verification.
                            needsReturnVerification.ForEach(t =>
                            {
                                t.AddToolReturnVerificationDeclinedEventLog(mInfo.EventInfo,
                                    null);
                            });
                            AddToolsToPendingUpdateList(needsReturnVerification);
                            handledCallback?.Invoke();
                        }
                    }, ToolControlSystem.Enums.ConditionLocations.Not_In_Control | ToolControlSystem.Enums.ConditionLocations.Other | ToolControlSystem.Enums.ConditionLocations.Room_Temperature | ToolControlSystem.Enums.ConditionLocations.In_Storage_Location)));
            }
            else
            {
                // No return verification needed, so move straight on to issue verification.
                handledCallback?.Invoke();
            }
        }

        private void UpdateTool(ToolDisplay tool)
        {
            // Unlike the buffered path, this sends the update at once, passing the tool's device
            // location and this device's location.
            ToolControlGUI.Tools.ToolChangeUpdaterFactory.ExecuteUpdater(this.mInfo, tool.WcfUpdate(DateTime.UtcNow, mInfo.CurrentEmployee),
                tool.ToolInfo.DeviceLocationID, this.mInfo.DeviceLocation.Id);
        }
    

        private void AddToolToPendingUpdateList(ToolDisplay tool)
        {
            AddToolsToPendingUpdateList(new List<ToolDisplay> { tool });
        }

        private void AddToolsToPendingUpdateList(IEnumerable<ToolDisplay> tools)
        {
            // An update is kept only if it has at least one event log or status change; a null
            // status change array makes the lifted comparison false.
            mPendingToolChangeUpdates.AddRange(tools.Select(t => t.WcfUpdate(DateTime.UtcNow, mInfo.CurrentEmployee))
                .Where(t => t.IncludedEventLogs.Count() > 0 || t.ToolStatusChanges?.Count() > 0));
        }


        /// <summary>
        /// Call when all the related verifications have completed to finalize
        /// the tool updates and generate any related event logs.
        /// </summary>
        public void Finalize(List<WcfToolChangeUpdate> updates)
        {
            //Combine Pre-Verify Return Updates with other updates if any
            updates.ForEach(u =>
            {
                // Only the first buffered update with the same id is merged; buffered updates
                // whose id matches none of the given updates are left out.
                var previousUpdate = mPendingToolChangeUpdates.FirstOrDefault(pu => pu.Id == u.Id);
                if (previousUpdate != null)
                {
                    // A missing status-change array counts as empty; event logs are read without
                    // null checks. Current entries come first, then the earlier pending ones.
                    if (previousUpdate.ToolStatusChanges != null)
                        u.ToolStatusChanges = u.ToolStatusChanges?.Concat(previousUpdate.ToolStatusChanges).ToArray() ?? previousUpdate.ToolStatusChanges;
                    // Example: two current event logs and one earlier log give an array of three,
                    // current ones first.
                    u.IncludedEventLogs = u.IncludedEventLogs.Concat(previousUpdate.IncludedEventLogs).ToArray();
                }
            });

            // Clearing lets the same tools be asked again on later passes; the pending update
            // buffer is left for the next ProcessDetectionResults to clear.
            mAlreadyVerifiedTools.Clear();
            mPendingReturnsForOtherUsersRequiringVerification.Clear();
        }

        public void OnDemandToolsVerification(IEnumerable<int> toolIds, int? empId, Action<List<VerificationRequest>> resultsCallback)
        {
            // Requests of the three return-related types come from the loaded tools for empId,
            // plus a ReturnVerification request for each tool in the other-users pending list.
            var tools = mToolDisplayGetter.FilterByPrimaryKeys(mInfo.DbConnectionString, toolIds).ToList();
            List<VerificationRequest> requests = tools.GetVerificationRequests(new List<VerificationType> { VerificationType.ReturnVerification, VerificationType.PreverifyToolReturnVerificationNotNeeded, VerificationType.PreverifyToolReturnVerificationNeeded },empId);
            requests.AddRange(tools.Where(c => true == mPendingReturnsForOtherUsersRequiringVerification?.Contains(c.Id))
                .Select(c => new VerificationRequest(c, VerificationType.ReturnVerification)));//not loggedin employees

            new ToolVerificationManager(mInfo,
                requests,
                mOverlayEventWrapper,
                tool =>
                {
                    mOverlayEventWrapper(new CommitToolOverlayVM(mInfo, mInfo.CurrentEmployee, tool.Id));
                },
                (request, result) =>
                {
                    // Only requests with Verified true are acted on. Return verifications with an
                    // id record the pair and save the tool's extra event logs directly; pre-verify
                    // types update the tool immediately; issue and not-needed types throw.
                    if(true == request.Verified)
                    {
                        switch (request.RequestType)
                        {
                            case VerificationType.ReturnVerification:
                                if (request.VerificationId != null)
                                {
                                    mAlreadyVerifiedTools.Add(new KeyValuePair<int, int>(request.ToolId, request.VerificationId.Value));
                                    mInfo.SaveEventLogsToDatabase(request.Tool.GetExtraEventLogs());
                                }
                                break;
                            case VerificationType.PreverifyToolReturnVerificationNeeded:
                            case VerificationType.PreverifyToolReturnVerificationNotNeeded:
                                UpdateTool(request.Tool);
                                break;
                            case VerificationType.IssueVerification:
                            case VerificationType.VerificationNotNeeded:
                                throw new NotSupportedException(request.RequestType.ToString());
                            default:
                                throw new NotImplementedException(request.RequestType.ToString());
                        }
                    }
                },
                _ =>
                {
                    // Evaluated lazily inside RemoveAll: tools whose return verification succeeded
                    // leave the pending list, the rest are republished, then the caller gets every
                    // request.
                    var preverifies = requests.Where(r => r.RequestType == VerificationType.ReturnVerification && true == r.Verified ).Select(r => r.ToolId);
                    mPendingReturnsForOtherUsersRequiringVerification.RemoveAll(tId => preverifies.Contains(tId));
                    mInfo.EventManager
                        .GetEvent<Events.ReturnVerificationNeededForOtherUsersToolsEvent>()
                        .Publish(mPendingReturnsForOtherUsersRequiringVerification);

                    resultsCallback?.Invoke(requests);
                });
        }

    }

    public static class ToolVerificationExtensions_Locker
    {
        /// <summary>
        /// A tool qualifies if the employee is logged in, it is a pre-verify return candidate and
        /// not already pre-verified, or it was previously declined for issue or return, or it is in
        /// the pending other-users list; a null pending list counts as not containing it.
        /// </summary>
        public static IEnumerable<ToolDisplay> OnDemandVerificationCandidates_Locker(this IEnumerable<ToolDisplay> tools, int? employeeId, bool isEmployeeLoggedIn, List<int> preverifiedTools, List<int> pendingReturnsForOtherUsersRequiringVerification)
        {
            return tools.Where(t => (isEmployeeLoggedIn && t.IsVerificationPreverifyReturnCandidate(employeeId) && !preverifiedTools.Contains(t.Id)) || t.IsVerificationPreviouslyDeclinedIssueCandidate(employeeId) || t.IsVerificationPreviouslyDeclinedReturnCandidate(employeeId) || true == pendingReturnsForOtherUsersRequiringVerification?.Contains(t.Id));
        }
    }
}
