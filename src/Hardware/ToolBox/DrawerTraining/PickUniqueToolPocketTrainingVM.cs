/*
 * Walks the user through groups of drawer pockets one pocket at a time, asking which tool
 * candidate belongs in each displayed pocket, then saves the resulting assignments. The
 * constructor seeds each candidate's NewPocketId from its current pocket. Each selection swaps
 * pocket ids between candidates of the current group, and a group and pocket cursor moves forward.
 * After the last pocket of the last group, Finish writes changed pocket master tools and tool
 * changes in one transaction, optionally deactivating leftover orphan tools, and fires change
 * events once the scope has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Transactions;
using System.Windows.Media;

using Common;
using ToolControlDatabase;
using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Pockets;
using ToolControlSystem.Wcf;
using ToolControlDatabase.ChangeLogging;
using ToolControlSystem.Interfaces;
using static ToolControlDevice.Hardware.Toolbox.DrawerTraining.PickUniqueToolPocketTrainingVM;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public class PickUniqueToolPocketTrainingVM : AbstractPickToolForPocket<ToolReplacementForPocketVM.ReplacementCandidate> 
    {
        /// <summary>
        /// One training step: the pockets to assign and the candidates that may fill them. Swaps
        /// happen only among the same group's ToolCandidates.
        /// </summary>
        public class DrawerTrainingUniqueToolPocketIdGroupData
        {
            public List<WcfPocket> Pockets;
            public List<ToolDisplay> ToolCandidates;
        }
        /// <summary>
        /// Together with mPocketIndex, points at the pocket currently being asked about.
        /// </summary>
        private int mGroupIndex;
        private int mPocketIndex;
        /// <summary>
        /// This list is mutated in Finish: tools that keep or gain a pocket are removed, so only
        /// the rest get deactivated.
        /// </summary>
        private readonly List<int> mOrphanToolIds;
        private readonly bool mDeleteRemainingOrphans;
        private readonly List<DrawerTrainingUniqueToolPocketIdGroupData> mSelectionData;
        /// <summary>
        /// selectionData must hold at least one group with a non-empty Pockets list, since the base
        /// call reads selectionData[0].Pockets[0]. The first group's candidates and first pocket
        /// are shown first.
        /// </summary>
        public PickUniqueToolPocketTrainingVM
            (
                List<DrawerTrainingUniqueToolPocketIdGroupData> selectionData,
                IDeviceInfo deviceInfo,
                ImageSource drawerImage,
                List<int> orphanToolIds,
                bool deleteRemainingOrphans,
                Action<bool> callback
            )
            : base(
                    selectionData[0].ToolCandidates.Select( tc => new ToolReplacementForPocketVM.ReplacementCandidate(tc)).ToList(),
                    drawerImage,
                    deviceInfo,
                    GUIStrings.SelectToolForDisplayedPocket, 
                    null,
                    selectionData[0].Pockets[0].ID, 
                    callback)

        {
            mSelectionData = selectionData;
            mOrphanToolIds = orphanToolIds;
            mDeleteRemainingOrphans = deleteRemainingOrphans;
            foreach (var g in selectionData)
            {
                foreach (ToolDisplay tc in g.ToolCandidates)
                {
                    // A pocket id of 0 counts as no pocket, so NewPocketId keeps its value. For
                    // all other candidates, starting NewPocketId at the original pocket lets
                    // Finish detect moves by comparison.
                    if( tc.PocketInfo != null && tc.PocketInfo.ID != 0)
                    {
                        tc.NewPocketId = tc.PocketInfo.ID;
                    }
                }
            }
        }

        /// <summary>
        /// Cancel is never offered, so the view only closes through Finish after every pocket is
        /// answered.
        /// </summary>
        public override bool CancelCommandCanExecute { get => false; }
        protected override void Finish(bool successfulFinish)
        {
            // Only candidates whose chosen pocket differs from their original one are written. A
            // candidate with no PocketInfo and a null NewPocketId is skipped, because null equals
            // null here.
            var updates = mSelectionData.SelectMany(sd => sd.ToolCandidates).Where( tc => tc.NewPocketId != (tc.PocketInfo?.ID)).ToList();
            Log.Write($"Pocket updates count {updates.Count}");

            var pockets = mSelectionData.SelectMany(sd => sd.Pockets).ToList();
            var curTime = DateTime.UtcNow;
            var updatedPockets = new List<WcfPocket>();
            var toolUpdates = new List<WcfToolChangeUpdate>();
            foreach (var update in updates)
            {
                // Null and -1 both mean the tool ended with no pocket. Such tools get -1 and, when
                // orphans are to be deleted, are deactivated.
                if (update.NewPocketId != null && update.NewPocketId.Value != -1)
                {
                    // First throws if the chosen id is not among the pockets of any group.
                    var pocket = pockets.First(p => p.ID == update.NewPocketId.Value);
                    if (pocket.MasterToolID != update.MasterTool.Id)
                    {
                        pocket.MasterToolID = update.MasterTool.Id;
                        updatedPockets.Add(pocket);
                    }
                    if (mDeleteRemainingOrphans)
                    {
                        mOrphanToolIds.Remove(update.ToolInfo.ID);
                    }
                }
                else
                {
                    update.NewPocketId = -1;
                    if (mDeleteRemainingOrphans)
                    {
                        update.ToolInfo.Deactivated = true;
                        mOrphanToolIds.Remove(update.ToolInfo.ID);
                    }
                }
                
                toolUpdates.Add(update.WcfUpdate(curTime, mInfo.CurrentEmployee));
            }
            
            var updatedPocketIds = new List<int>();

            ToolChangeLocalUpdater updater = null;
                    
            // Pocket updates, orphan deactivations and tool changes commit together. If anything
            // throws, Complete is not reached and the scope rolls back.
            using (var t = new TransactionScope())
            {
                using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    var li = new LogInfo(conn, mInfo.CurrentEmployee.Id, curTime);

                    foreach (var pocket in updatedPockets)
                    {
                        var pocketUpdater = new PocketGuiUpdater(pocket);
                        pocketUpdater.Execute(li);
                        updatedPocketIds.Add(pocketUpdater.Update.ID);
                    }

                    if (mDeleteRemainingOrphans)
                    {
                        var toolGetter = new WcfToolGetter(conn);
                        foreach( var id in mOrphanToolIds)
                        {
                            // Ids with no matching tool are skipped.
                            var orphanTool = toolGetter.GetByPrimaryKey(id);
                            if( orphanTool != null)
                            {
                                orphanTool.Deactivated = true;
                                toolUpdates.Add(new WcfToolChangeUpdate(id, orphanTool));
                            }
                        }                            
                    }

                    updater = new ToolChangeLocalUpdater(toolUpdates, mInfo.EventInfo, mInfo.UserDefinedFieldCache);
                    updater.Execute(li);

                    t.Complete();
                }
            }
            // Events fire only after the transaction scope has been disposed.
            updater.FireEventsPostScope(mInfo.EventManager);

            PocketGuiUpdater.FireEventsIndependent(mInfo.EventManager, updatedPocketIds);
            base.Finish(successfulFinish);
        }
        private WcfPocket GetCurrentPocket()
        {
            return mSelectionData[mGroupIndex].Pockets[mPocketIndex];
        }
        private List<ToolDisplay> GetCurrentGroupCandidates()
        {
            return mSelectionData[mGroupIndex].ToolCandidates;
        }
        protected override void SelectItemCommandExecute(ToolReplacementForPocketVM.ReplacementCandidate candidate)
        {
            var td = candidate?.Tool;
            var pocket = GetCurrentPocket();

            // Swap example: the current pocket is 7, the chosen tool A holds 9, and tool B holds
            // 7. After these lines B holds 9 and A holds 7, so no two candidates in the group
            // share a pocket.
            if( td.NewPocketId != pocket.ID)
            {
                var oldCand = GetCurrentGroupCandidates().FirstOrDefault(tc => tc.NewPocketId == pocket.ID);
                oldCand.NewPocketId = td.NewPocketId;
                td.NewPocketId = pocket.ID;
            }

            candidate.IsSelected = true;
            // Blocks the calling thread for 250 ms while the candidate is marked selected, before
            // it is removed from Items.
            Thread.Sleep(250);

            Items.Remove(candidate);
            candidate.IsSelected = false;

            // With groups of 2 and 1 pockets, the cursor goes (0,0), (0,1), (1,0), and the next
            // selection finishes.
            mPocketIndex++;
            if( mPocketIndex >= mSelectionData[mGroupIndex].Pockets.Count)
            {
                mGroupIndex++;
                mPocketIndex = 0;
                if( mGroupIndex >= mSelectionData.Count)
                {
                    // Returning here keeps UpdateRoiForPocket from indexing past the last group.
                    Finish(true);
                    return;
                }
                else
                {
                    // Items is refilled with new wrappers for the next group's candidates.
                    Items.ClearAndAddRange(mSelectionData[mGroupIndex].ToolCandidates.Select(tc => new ToolReplacementForPocketVM.ReplacementCandidate(tc)).ToList());
                }
            }

            UpdateRoiForPocket(GetCurrentPocket().ID);
        }
    }
}
