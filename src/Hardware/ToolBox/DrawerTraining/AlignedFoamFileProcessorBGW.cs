/*
 * Runs drawer camera training on a background worker thread. Each foam item sent to the cameras is
 * scaled to pixels, tool items are widened to a minimum feature size, and every item is sliced
 * into per-camera regions. Inside one transaction, tool records are reconciled against the grouped
 * foam changes, orphaned tools are deactivated or held back, and pocket signatures are prepared.
 * After commit, change events fire and the regions are sent to the cameras asynchronously while
 * the work loop polls two volatile fields set by the completion callback. Only when the cameras
 * report success is the drawer record marked camera-trained.
 */
using Common;
using MigrationLegacy.LegacyClasses;
using Microsoft.Practices.Composite.Presentation.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlOperations.FoamFiles;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// Makes the designer open this component as code instead of a design surface.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class AlignedFoamFileProcessorBGW : BackgroundWorker
    {
        #region Constructors/props
        private readonly List<FoamFileItem> mNewFoamItems;
        private readonly bool mIsNewFoamFileTraining;
        private readonly FoamComparer.FoamCompareResultsGrouped mFoamChangesGrouped;
        private readonly CameraCalibrationData.DrawerCalibrationData mDrawerCalData;
        private readonly List<IHardwareCommandExecuter> mCameraSetInterface;
        private readonly double mPixelsPerFoamPoint;
        private readonly int mDrawerNumber;
        private readonly int mNumCameras;
        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Nothing in this class sets this handle, so each WaitOne in the polling loop returns
        /// after its one-second timeout and the loop runs about once a second.
        /// </summary>
        private readonly AutoResetEvent mCallbackWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Written by the region sender's completion callback and read by the OnDoWork polling
        /// loop; volatile so the loop sees the callback's writes.
        /// </summary>
        private volatile bool mCallbackCompleted;
        private volatile ConditionInfo mCallbackCondition;
        private readonly bool mPreserveExistingSignaturesForIdenticalItems;
        private readonly bool mDeactivateOldTools;
        /// <summary>
        /// Caller-owned list: orphaned tools that are still candidates in a unique-tool pocket
        /// group are appended here instead of being deactivated, so the caller can deal with them
        /// after the worker finishes.
        /// </summary>
        private List<int> mHoldingListForRemainingOrphanIds;

        #endregion

        /// <summary>
        /// Also derives the camera count and the pixels-per-foam-point scale once, so every
        /// silhouette processed by this worker uses the same scale.
        /// </summary>
        public AlignedFoamFileProcessorBGW(int drawerNumber, bool isNewFoamFileTraining,
                                           List<IHardwareCommandExecuter> cameraSetInterface,
                                           IDeviceInfo info,
                                           CameraCalibrationData.DrawerCalibrationData drawerCalData,
                                           List<FoamFileItem> newFoamItems,
                                           FoamComparer.FoamCompareResultsGrouped foamChangesGrouped,
                                           bool preserveExistingSignaturesForIdenticalItems,
                                           bool deactivateRemovedTools,
                                           List<int> holdingListForRemainingOrphanIds)
        {
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
            this.mIsNewFoamFileTraining = isNewFoamFileTraining;
            this.mCameraSetInterface = cameraSetInterface;
            this.mDeviceInfo = info;
            mDrawerNumber = drawerNumber;
            mDrawerCalData = drawerCalData;
            mNewFoamItems = newFoamItems;
            mFoamChangesGrouped = foamChangesGrouped;
            mNumCameras = cameraSetInterface.Count();
            mPixelsPerFoamPoint = SilStretcher.GetPixelsPerFoamPoint((double)drawerCalData.FidSpacingInPixels);
            mPreserveExistingSignaturesForIdenticalItems = preserveExistingSignaturesForIdenticalItems;
            mDeactivateOldTools = deactivateRemovedTools;
            mHoldingListForRemainingOrphanIds = holdingListForRemainingOrphanIds;
        }

        /// <summary>
        /// The order matters: slicing must finish before the transaction (signatures are prepared
        /// from the sliced regions), the transaction must commit before events fire and regions go
        /// to the cameras, and the drawer is marked trained only after the cameras report success.
        /// </summary>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            //Based on camera offsets and cam canvas width, calculate the left pixel limit and right pixel limit of each camera.
            List<CameraViewData> cameraViews = GetCameraViewData(mDrawerCalData.Offsets, mDrawerCalData.CanvasWidth, mNumCameras);
            Log.Write("Camera views: " + String.Join(" ", cameraViews.Select(cvd => cvd.LogInfo())));

            int numFoamFilesSentToCameras = mNewFoamItems.Count(fi => fi.IsSentToCameras());
            int numCurrentFoam = 0;
            // Minimum gap scales with the fiducial spacing; for example a spacing of 100 pixels
            // gives 564.44, which the cast truncates to 564.
            int minimumGapDistance = (int)(5.644444444444444 * mDrawerCalData.FidSpacingInPixels);

            //Prepare a StretchedSil object for each foamfile, then slice into <new> AssignedSilData objects
            //containing their cameraID.
            List<ProcessedFoamItem> preppedSignatureData = new List<ProcessedFoamItem>();

            foreach (var foamItem in mNewFoamItems)
            {
                // The scale is set on every item, including cut-and-stow items that are skipped
                // below.
                foamItem.Silhouette.PixelsPerPoint = mPixelsPerFoamPoint;

                // Cancellation is checked once per item and only in this slicing phase; it
                // surfaces as an exception carrying a CANCELLED condition, which BackgroundWorker
                // reports as the completion error rather than as a cancelled result.
                if (CancellationPending)
                {
                    Log.Write(Log.Type.ERROR, "User cancelled process");
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.CANCELLED, ConditionLocations.LTOOL_SCREEN));
                }

                try
                {
                    if (foamItem.IsSentToCameras()) // Only include sil files sent to cameras, ignore cut & stow files
                    {
                        // The counter shows items finished so far, so the first item reports
                        // "(0/N)".
                        ReportProgress(0, String.Format("{0} {1} {2} ({3}/{4})", GUIStrings.Set, GUIStrings.Camera, GUIStrings.Owner, numCurrentFoam, numFoamFilesSentToCameras));

                        var stretchedSil = SilStretcher.StretchSilByScaleFactor(foamItem.Silhouette, mPixelsPerFoamPoint);
                        if (foamItem.IsToolType())
                        {
                            // Only expand tool items
                            SilMinFeatureEnforcer.ExpandSilFeaturesToMinSize(stretchedSil, 36);
                        }

                        // Splits the stretched silhouette into pieces assigned to the camera
                        // views; each piece later gets its own camera region ID.
                        var splitItemSegmentsByRegion = RegionSlicer.SliceAndAssignRegions(stretchedSil, cameraViews, minimumGapDistance);
                        preppedSignatureData.Add(new ProcessedFoamItem() { Item = foamItem, AssignedRegions = splitItemSegmentsByRegion });
                        ++numCurrentFoam;
                    }
                }
                catch(Exception ex)
                {
                    // Logs the failing item and its silhouette for diagnosis, then rethrows with
                    // the original stack trace.
                    Log.Write(foamItem.LogInfo());
                    Log.Write(foamItem.Silhouette.LogInfo());
                    Log.Write(ex);
                    throw;
                }
            }

            Log.Write("Foam slice and assignment complete");

            ReportProgress(0, GUIStrings.Inventory + " ▶ " + GUIStrings.Database);

            // Declared outside the transaction so their events can be fired after it commits;
            // orphanToolUpdater stays null when no orphan needs deactivating.
            ToolChangeLocalUpdater uniqueToolUpdater = null;
            ToolChangeLocalUpdater orphanToolUpdater = null;
            List<int> orphanedToolIds;
            // The connection opened inside this scope enlists in the transaction; any exception
            // before Complete rolls back every tool and signature change made below.
            using (System.Transactions.TransactionScope transactionScope = new System.Transactions.TransactionScope())
            {
                using (var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
                {
                    conn.Open();

                    //Get data
                    var toolsInDrawer = new ToolDisplayGetter(conn, mDeviceInfo.UserDefinedFieldCache).FilterByDrawerNumber(mDrawerNumber);
                    // True only when a drawer record exists with both camera and signature
                    // training valid; with no record it stays false and the updater is told this
                    // is not a retraining.
                    var isFirstTrainingNotPartial = false;
                    var dd = new ToolControlDatabase.Update.DrawerDataDb(conn).GetByDrawerNumber(mDrawerNumber);
                    if (dd != null)
                    {
                        isFirstTrainingNotPartial = dd.ValidCameraTraining && dd.ValidSignatureTraining;
                    }

                    //Perform updates
                    var logInfo = new LogInfo(conn, mDeviceInfo.CurrentEmployee.Id, DateTime.UtcNow);

                    var foamDrivenUpdates = UniqueToolChecker.ToolChangeMatchWithUniques(toolsInDrawer, mFoamChangesGrouped);
                    // Gives each matched tool's silhouette the same scale as the foam items before
                    // it is stored.
                    foreach (var update in foamDrivenUpdates.Item1)
                    {
                        update.Item1.Silhouette.PixelsPerPoint = mPixelsPerFoamPoint;
                    }

                    var updater = new DeviceDrawerTrainingUpdater(
                        foamDrivenUpdates.Item1,
                        foamDrivenUpdates.Item2,
                        mDrawerNumber,
                        mDeviceInfo.DeviceLocation.Id,
                        mDeviceInfo.UserDefinedFieldCache,
                        !isFirstTrainingNotPartial);

                    // Must run before ToolUpdatesNeeded and OrphanedTools are read below, since
                    // those are its results.
                    updater.ManageUpdate(logInfo);

                    uniqueToolUpdater = new ToolChangeLocalUpdater(updater.ToolUpdatesNeeded, mDeviceInfo.EventInfo, mDeviceInfo.UserDefinedFieldCache);
                    uniqueToolUpdater.Execute(logInfo);

                    // Captured before the loop below, so the published IDs include both
                    // deactivated orphans and ones kept in the holding list.
                    orphanedToolIds = updater.OrphanedTools.Select(t => t.ID).ToList();

                    //Handle new toolstate button here since we get all the info we need.
                    if(updater.OrphanedTools.Count > 0 && mDeactivateOldTools)
                    {
                        // An orphan whose ID appears among the unique-tool pocket candidates stays
                        // active and goes to the holding list; all other orphans are marked
                        // deactivated and written through their own updater.
                        var uniqueChangerData = UniqueToolChecker.GetDrawerTrainingUniqueToolPocketIdGroupData(conn, mDrawerNumber, 
                            mDeviceInfo.DeviceLocation.Id, mDeviceInfo.UserDefinedFieldCache, new UniqueToolChecker.UniqueToolCheckerOptions(true, true, true, true));
                        var relevantTools = uniqueChangerData.SelectMany(tc => tc.ToolCandidates).ToList();
                        var orphanUpdates = new List<WcfToolChangeUpdate>();
                        foreach (var orphan in updater.OrphanedTools)
                        {
                            if(!relevantTools.Any(utc => utc.Id == orphan.ID))
                            {
                                orphan.Deactivated = true;
                                orphanUpdates.Add(new WcfToolChangeUpdate(orphan.ID, orphan));
                            }
                            else
                            {
                                mHoldingListForRemainingOrphanIds.Add(orphan.ID);
                            }
                        }

                        if (orphanUpdates.Count > 0)
                        {
                            orphanToolUpdater = new ToolChangeLocalUpdater(orphanUpdates, mDeviceInfo.EventInfo, mDeviceInfo.UserDefinedFieldCache);
                            orphanToolUpdater.Execute(logInfo);
                        }                        
                    }

                    //Prepare signatures for database
                    PocketSignaturePrepper.AssignCameraRegionIdNumbers(preppedSignatureData);
                    PocketSignaturePrepper.PrepareSignatures(mDrawerNumber, mIsNewFoamFileTraining, preppedSignatureData, 
                        mPreserveExistingSignaturesForIdenticalItems, mDeviceInfo.DeviceLocation.Id, conn);
                }
                // Reached only if nothing above threw; disposing the scope without this call
                // discards every change.
                transactionScope.Complete();
            }

            // Events are raised only after the commit, so listeners never see changes that were
            // rolled back.
            uniqueToolUpdater.FireEventsPostScope(mDeviceInfo.EventManager);
            orphanToolUpdater?.FireEventsPostScope(mDeviceInfo.EventManager);
            if (orphanedToolIds.Count > 0)
            {
                mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Publish(orphanedToolIds);
            }

            ReportProgress(0, GUIStrings.Inventory + " ▶ " + GUIStrings.Camera);

            //Execute camera updates for drawer pockets map to regions and this drawer last.
            var regionSender = new RegionSender(mDrawerNumber, mCameraSetInterface, preppedSignatureData.SelectMany(p => p.AssignedRegions).ToList(), OnRegionSenderCompleted);
            regionSender.StartSendingRegionsToCameras();

            // Once cancellation is pending the loop stops waiting and reporting but keeps spinning
            // until the callback sets the completion flag, so a cancel cannot cut the camera send
            // short.
            while (!mCallbackCompleted)
            {
                if (!CancellationPending) //Blocks cancel if camera still running, but throws an error if we do not do this check
                {
                    mCallbackWaitHandle.WaitOne(1000);
                    int percentDone = regionSender.PercentComplete;
                    // Zero percent is reported to the user as the camera inventory still being
                    // cleared.
                    if (percentDone == 0)
                    {
                        ReportProgress(0, GUIStrings.Deleting + " " + GUIStrings.Camera + " " + GUIStrings.Inventory);
                    }
                    else
                    {
                        Log.Write(String.Format("Sending ROIs to cameras is {0}% complete", percentDone));
                        ReportProgress(0, String.Format("{0} ▶ {1}: {2}%", GUIStrings.Inventory, GUIStrings.Camera, 
                            regionSender.PercentComplete));
                    }
                }
            }

            // A null condition counts as success. On failure the region IDs of every item are
            // logged and the exception skips the drawer update below, while the database changes
            // committed earlier remain.
            if (mCallbackCondition != null && mCallbackCondition.Condition != ConditionCodes.SUCCESS)
            {
                Log.Write(String.Join("\n", preppedSignatureData.Select(pi => pi.Item.LogInfo() + 
                    "\nAssigned regions camera ids: " + String.Join(",", pi.AssignedRegions.Select(ar => ar.CameraRegionID)))));
                throw new ToolControlException(mCallbackCondition);
            }

            //If all was successful, update drawer
            using (var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                conn.Open();
                // Runs outside the earlier transaction; a missing drawer record is created already
                // marked camera-trained, an existing one is updated with the same mark.
                var drawerUpdater = new DrawerDataDb(conn);
                var dd = drawerUpdater.GetByDrawerNumber(mDrawerNumber);
                if (dd == null)
                {
                    dd = new WcfDrawerData(mDrawerNumber);
                    dd.CameraTrainingCompleted();
                    drawerUpdater.AddWithPendingUpdate(dd, mDeviceInfo.DeviceLocation.Id);
                }
                else
                {
                    dd.CameraTrainingCompleted();
                    drawerUpdater.UpdateWithPendingUpdate(dd, mDeviceInfo.DeviceLocation.Id);
                }
            }

            ReportProgress(0, GUIStrings.Complete);
        }

        /// <summary>
        /// May run on another thread; the condition is stored before the flag, so when the loop
        /// sees the flag set the result is already in place.
        /// </summary>
        private void OnRegionSenderCompleted(ConditionInfo result)
        {
            mCallbackCondition = result;
            mCallbackCompleted = true;
        }

        /// <summary>
        /// Builds one view per offset, numbering cameras from 1 and dropping offsets beyond
        /// numCameras; for example offsets {0, 600, 1200}, width 640 and two cameras give camera 1
        /// at 0-639 and camera 2 at 600-1239.
        /// </summary>
        private List<CameraViewData> GetCameraViewData(int[] camOffsets, int camCanvasWidth, int numCameras)
        {
            var cameraViewData = new List<CameraViewData>();

            int cameraId = 1;
            foreach (int offset in camOffsets)
            {
                if (cameraId <= numCameras)
                {
                    cameraViewData.Add(new CameraViewData(cameraId++, offset, camCanvasWidth));
                }
            }

            return cameraViewData;
        }

        /// <summary>
        /// Pairs a foam item with the camera regions sliced from its silhouette.
        /// </summary>
        public class ProcessedFoamItem {
            public FoamFileItem Item;
            public List<AssignedSilData> AssignedRegions;
        }
    }

    #region helpers
    /// <summary>
    /// One slice of a silhouette assigned to a camera; its region ID is -1 until
    /// AssignCameraRegionID is called.
    /// </summary>
    public class AssignedSilData
    {
        public SilData Silhouette { get; }
        public int CameraRegionID { get; private set; }
        public int CameraNumber { get; }

        public AssignedSilData(SilData sil, int camNumber)
        {
            Silhouette = sil;
            CameraNumber = camNumber;
            CameraRegionID = -1;
        }

        public void AssignCameraRegionID(int id)
        {
            CameraRegionID = id;
        }

        public string LogInfo()
        {
            // The region ID is right-aligned to five characters so log lines line up.
            return String.Format("{0} {1}; {2} {3,5}; {4}", nameof(CameraNumber), CameraNumber, nameof(CameraRegionID), CameraRegionID, Silhouette.LogInfo());
        }
    }

    public class CameraViewData
    {
        public int LeftLimit { get; }
        public int RightLimit { get; }
        public int CameraNumber { get; }

        public CameraViewData(int camNumber, int canvasOffset, int canvasWidth)
        {
            CameraNumber = camNumber;
            LeftLimit = canvasOffset;
            // Both limits are inclusive: an offset of 600 with a width of 640 covers pixels 600 to
            // 1239.
            RightLimit = canvasOffset + (canvasWidth - 1);
        }

        public string LogInfo()
        {
            return $"Camera {CameraNumber}: {LeftLimit}-{RightLimit}; ";
        }
    }
    #endregion
}
