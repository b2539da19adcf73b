/*
 * Runs one drawer's foam training as a step-by-step state machine behind an overlay. The full run
 * parses the target foam file and checks it against the previous file and the database. It then
 * sets the cameras to full resolution, captures and approves a drawer image, restores image
 * options, aligns the image to the foam, updates the database and foam files, returns to
 * production mode and collects pocket signatures. Each step starts asynchronous work whose
 * callback calls AdvanceCurrentState, which picks the next step from mCurrentState. Errors and
 * cancels set WaitingForCancelProcessToComplete first, so the same switch runs a recovery chain
 * before Idle.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace ToolControlDevice.OverlayControls
{
    using System.Data.Common;
    using System.Transactions;
    using Common;
    using static ToolControlDevice.Events;
    using ToolControlDatabase;
    using ToolControlDatabase.ChangeLogging;
    using ToolControlDatabase.Getters;
    using ToolControlDatabase.Update;
    using ToolControlDevice.Hardware.Commands;
    using ToolControlDevice.Hardware.Interfaces;
    using ToolControlDevice.Hardware.Toolbox;
    using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
    using static ToolControlDevice.Hardware.Toolbox.DrawerTraining.FoamComparer;
    using static ToolControlDevice.Hardware.Toolbox.DrawerTraining.SignatureTrainerBGW;
    using ToolControlGUI;
    using ToolControlGUI.Shared;
    using ToolControlGUI.Shared.FileManagement;
    using ToolControlGUI.Shared.SelectorButtons;
    using ToolControlHardware.Communication.Commands;
    using ToolControlOperations.EventLog.Events.Device;
    using ToolControlOperations.FileTransfer;
    using ToolControlOperations.FoamFiles;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.LocalizedText;
    using ToolControlSystem.Wcf;

    /// <summary>
    /// The first constructor builds a full training run and a PocketSignatureTrainingRequest builds
    /// a signature-only run. Activate starts either one. ProcessIsActive enables the base class's
    /// Cancel and Finish commands opposite each other.
    /// </summary>
    public class DrawerFoamTrainingOverlayVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>
        /// AdvanceCurrentStateInner reads this to decide what comes next, so a callback that wants
        /// recovery must set WaitingForCancelProcessToComplete before it advances.
        /// </summary>
        private DrawerTrainingSteps mCurrentState;

        private readonly IDeviceInfo mInfo;
        private readonly IToolboxHAL mHal;

        private ImageSource mImageSource;
        private bool mProcessIsActive;
        /// <summary>
        /// Guards the state write in SetCurrentState.
        /// </summary>
        private readonly object mLockObject = new object();

        /// <summary>
        /// One-based drawer number; Activate and PrepSignatures subtract one to index
        /// DrawerCalData.
        /// </summary>
        private readonly int mTargetDrawer;
        /// <summary>
        /// Computed in Activate from the drawer's fiducial spacing and handed to the image grabber.
        /// </summary>
        private int mRequiredBackLineScan;

        /// <summary>
        /// Read from the first calibration data set in Activate; the aligner also receives it.
        /// </summary>
        private double mTargetDrawerFidSpacingPixels;

        /// <summary>
        /// True takes the ftFoamNew file as the training source and makes SaveNewFoamFiles move it
        /// over the ftFoam file.
        /// </summary>
        private readonly bool mUseNewFoamFile;
        private readonly bool mSignatureTrainingOnly;
        /// <summary>
        /// Set by the signature-only constructor; for full training it stays null until
        /// StartCollectingSignatures creates it, and LogTrainingEvents and
        /// GetOptionsStringForTrainingLog treat null as a full-drawer run.
        /// </summary>
        private PocketSignatureTrainingRequest mSignatureTrainingRequest;
        private ParsedFoamFile mParsedFile;
        /// <summary>
        /// Target items compared with the old items, or with none when mOldFoamFileIsValid is
        /// false; the grouped form feeds the database worker and the plain form drives the
        /// disposition prompt.
        /// </summary>
        private FoamCompareResults mFoamChanges;
        private FoamCompareResultsGrouped mFoamChangesGrouped;
        /// <summary>
        /// Full captured bitmap, used by the aligner; mDrawerImageSource is its half-size frozen
        /// copy for the approval prompt and the signature request.
        /// </summary>
        private System.Drawing.Bitmap mDrawerImage;
        private ImageSource mDrawerImageSource;
        /// <summary>
        /// True only after a previous foam file was parsed and matched the database pockets;
        /// otherwise comparisons receive null old items.
        /// </summary>
        private bool mOldFoamFileIsValid;
        /// <summary>
        /// Set by a confirmed cancel or a rejected training image, so a later Cancel press does not
        /// ask for confirmation again.
        /// </summary>
        private bool mWasCancelled;

        /// <summary>
        /// Set just before the cameras are told to store full-resolution images. Cleared after a
        /// successful restore or a failed unlock during recovery. WaitingForCancelProcessToComplete
        /// reads it to decide whether recovery must restore image options first.
        /// </summary>
        private bool mRequiresImageOptionsRestore;
        /// <summary>
        /// The user's disposition choice; stays false unless the prompt is shown and answered with
        /// Deactivate.
        /// </summary>
        private bool mDeactivateOldTools;
        /// <summary>
        /// Given to the database worker and the signature request; nothing in this class adds to
        /// it.
        /// </summary>
        private readonly List<int> mOrphanedToolIds = new List<int>();

        /// <summary>
        /// Handles for in-flight asynchronous operations. Each completion callback sets its field
        /// back to null, so CancelPendingBackgroundWorker reaches only work still running.
        /// mBoxModeChangerDuringCancel is kept apart for the unlock done during recovery.
        /// </summary>
        private Aligner mAlignerBGW;
        private AlignedFoamFileProcessorBGW mDbBGW;
        private ToolBoxSecureHelper mBoxModeChanger;
        private ToolBoxSecureHelper mBoxModeChangerDuringCancel;
        private ToolBoxDrawerImageHelper mImageGrabber;


        private SignatureTrainerBGW mSignatureCollectorBGW;
        private string mCurrentStatus = string.Empty;

        /// <summary>
        /// Shows the foam file's picture once parsing succeeds.
        /// </summary>
        public ImageSource ImageSource
        {
            get
            {
                return this.mImageSource;
            }
            set
            {
                this.mImageSource = value;
                this.OnPropertyChanged("ImageSource");
            }
        }

        /// <summary>
        /// Status line of the overlay; steps, worker progress reports and error paths all overwrite
        /// it.
        /// </summary>
        public string MessageText
        {
            get
            {
                return this.mCurrentStatus;
            }
            set
            {
                this.mCurrentStatus = value;
                this.OnPropertyChanged("MessageText");
            }
        }

        /// <summary>
        /// Step changes after Activate pass through here, so they are logged and ProcessIsActive
        /// follows whether the state is anything but Idle.
        /// </summary>
        private void SetCurrentState(DrawerTrainingSteps newState)
        {
            lock (this.mLockObject)
            {
                Log.Write(string.Format("DrawerFoamTraining current state changing from {0} to {1}", this.mCurrentState, newState));
                this.mCurrentState = newState;
                this.ProcessIsActive = this.mCurrentState != DrawerTrainingSteps.Idle;
            }
        }

        /// <summary>
        /// Each case names the step that just finished. It records the next step, then starts it,
        /// and that step's callback re-enters here when its work is done. Example: when the image
        /// grabber succeeds in CapturingTargetDrawerImage, this sets SetMaintenanceLockedMode and
        /// calls PutCamerasInMaintenanceLocked. Its success callback comes back here to move on to
        /// UserApproveTrainingImage.
        /// </summary>
        private void AdvanceCurrentStateInner()
        {
            switch (this.mCurrentState)
            {
                case DrawerTrainingSteps.Idle:
                    // Signature-only runs skip parsing, imaging, alignment, database and file
                    // steps.
                    if (this.mSignatureTrainingOnly)
                    {
                        this.SetCurrentState(DrawerTrainingSteps.CollectingSignatures);
                        this.StartCollectingSignatures();
                    }
                    else
                    {
                        this.SetCurrentState(DrawerTrainingSteps.ParseTargetFoamFile);
                        this.LoadAndParseFoamFile();
                    }

                    break;
                case DrawerTrainingSteps.ParseTargetFoamFile:
                    this.SetCurrentState(DrawerTrainingSteps.ParseOldFoamFile);
                    this.CheckForMatchingOldFoamFile();
                    break;

                case DrawerTrainingSteps.ParseOldFoamFile:
                    this.SetCurrentState(DrawerTrainingSteps.SetFullResolutionImageOptions);
                    this.SetModeForFullResolutionOptions();
                    break;

                // Full-resolution setup is a chain of unlock, camera command and production mode;
                // only the production-mode callback returns here to start the capture.
                case DrawerTrainingSteps.SetFullResolutionImageOptions:
                    this.SetCurrentState(DrawerTrainingSteps.CapturingTargetDrawerImage);
                    this.StartCapturingDrawerImage();
                    break;

                case DrawerTrainingSteps.CapturingTargetDrawerImage:
                    this.SetCurrentState(DrawerTrainingSteps.SetMaintenanceLockedMode);
                    this.PutCamerasInMaintenanceLocked();
                    break;

                // After capture the box is locked in maintenance while the user reviews the image.
                case DrawerTrainingSteps.SetMaintenanceLockedMode:
                    this.SetCurrentState(DrawerTrainingSteps.UserApproveTrainingImage);
                    this.PromptUserToApproveTrainingImage();
                    break;

                case DrawerTrainingSteps.UserApproveTrainingImage:
                    this.SetCurrentState(DrawerTrainingSteps.UserSelectAutoOrManualDispositionRemovedTools);
                    this.PromptUserToAutoOrManualDispositionRemovedTools();
                    break;

                // The disposition choice is stored before image options go back to their
                // configured values, ahead of alignment.
                case DrawerTrainingSteps.UserSelectAutoOrManualDispositionRemovedTools:
                    this.SetCurrentState(DrawerTrainingSteps.RestoringImageOptions);
                    this.RestoreImageOptions();
                    break;

                case DrawerTrainingSteps.RestoringImageOptions:
                    this.SetCurrentState(DrawerTrainingSteps.AligningImageToFoam);
                    this.StartAlignerProcess();
                    break;

                // The database worker's completion returns here on success, error or cancel, with
                // whatever state its callback set.
                case DrawerTrainingSteps.AligningImageToFoam:
                    this.SetCurrentState(DrawerTrainingSteps.MakingDatabaseChangesSendingRegionsToCameras);
                    this.PrepSignatures();
                    break;

                case DrawerTrainingSteps.MakingDatabaseChangesSendingRegionsToCameras:
                    this.SetCurrentState(DrawerTrainingSteps.SavingNewFoamFiles);
                    this.SaveNewFoamFiles();
                    break;

                case DrawerTrainingSteps.SavingNewFoamFiles:
                    this.SetCurrentState(DrawerTrainingSteps.ReturningToProductionMode);
                    this.ReturnToProductionMode();
                    break;

                // In full training, signature collection is the last step and uses the request
                // that StartCollectingSignatures builds.
                case DrawerTrainingSteps.ReturningToProductionMode:
                    this.SetCurrentState(DrawerTrainingSteps.CollectingSignatures);
                    this.StartCollectingSignatures();
                    break;

                // Successful end: Idle enables Finish, the Normal operating mode replaces the
                // DrawerTraining mode published in Activate, and a completed run is logged.
                case DrawerTrainingSteps.CollectingSignatures:
                    this.SetCurrentState(DrawerTrainingSteps.Idle);
                    this.MessageText = SoundFiles.amsfTrainingSuccess.GetLocalizedText(this.mInfo.SelectedLanguage) + "\n" + SoundFiles.amsfRemoveNewTools.GetLocalizedText(this.mInfo.SelectedLanguage);
                    this.Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
                    this.Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.amsfTrainingSuccess));
                    this.Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.amsfRemoveNewTools));
                    this.LogTrainingEvents(true, true);
                    break;

                // Recovery entry for cancels and errors. If the cameras may still hold
                // full-resolution options, recovery first unlocks maintenance and restores them;
                // otherwise it goes straight to production mode.
                case DrawerTrainingSteps.WaitingForCancelProcessToComplete:
                    if (this.mRequiresImageOptionsRestore)
                    {
                        this.SetCurrentState(DrawerTrainingSteps.RestoringImageOptionsAfterCancel);
                        this.ReturnToMaintenanceModeForOptionRestoreAfterCancel();
                    }
                    else
                    {
                        this.SetCurrentState(DrawerTrainingSteps.RestoringProductionModeAfterCancel);
                        this.ReturnToProductionMode();
                    }

                    break;

                // Reached after the recovery restore succeeds or fails, so recovery continues to
                // production mode either way.
                case DrawerTrainingSteps.RestoringImageOptionsAfterCancel:
                    this.SetCurrentState(DrawerTrainingSteps.RestoringProductionModeAfterCancel);
                    this.ReturnToProductionMode();
                    break;

                // Cancel end: Idle with the cancelled message, Normal mode published and a failed
                // run logged.
                case DrawerTrainingSteps.RestoringProductionModeAfterCancel:
                    this.SetCurrentState(DrawerTrainingSteps.Idle);
                    this.MessageText = GUIStrings.Cancelled + ".  " + GUIStrings.PressCloseToExit;
                    this.Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
                    this.LogTrainingEvents(true, false);
                    break;

                // Every current step has a case, so this is reached only by a step added to the
                // enum without one.
                default:
                    throw new NotImplementedException(string.Format("{0} not implemented", this.mCurrentState));
            }
        }

        /// <summary>
        /// Runs one transition inside ExceptionDisplayHandler. The last argument passes
        /// RecoverAfterError in as the error fallback, so an exception thrown while starting a step
        /// drops the run into the recovery chain.
        /// </summary>
        private void AdvanceCurrentState()
        {
            ExceptionHelper.ExceptionDisplayHandler(
                ConditionLocations.emFileNotFound,
                this.mInfo,
                this.AdvanceCurrentStateInner,
                () => { this.RecoverAfterError(); });
        }

        /// <summary>
        /// Forces the recovery branch, whatever step failed.
        /// </summary>
        private void RecoverAfterError()
        {
            this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Asks each operation still referenced to stop. Each one reports through its own callback,
        /// which advances the state machine, so this method does not advance. Operations not stored
        /// in a field are not reached here and finish on their own: the maintenance-locked and
        /// production-mode helpers and the camera command queues.
        /// </summary>
        private void CancelPendingBackgroundWorker()
        {
            if (this.mBoxModeChangerDuringCancel != null)
            {
                this.mBoxModeChangerDuringCancel.Cancel();
            }

            if (this.mAlignerBGW != null)
            {
                this.mAlignerBGW.CancelAsync();
            }

            if (this.mDbBGW != null)
            {
                this.mDbBGW.CancelAsync();
            }

            if (this.mBoxModeChanger != null)
            {
                this.mBoxModeChanger.Cancel();
            }

            if (this.mImageGrabber != null)
            {
                this.mImageGrabber.Cancel();
            }

            if (this.mSignatureCollectorBGW != null)
            {
                this.mSignatureCollectorBGW.CancelAsync();
            }
        }

        /// <summary>
        /// Full training of a drawer from either the current foam file or the new one.
        /// </summary>
        public DrawerFoamTrainingOverlayVM(int drawerNumber, bool useNewFoamFile, IToolboxHAL hal, IDeviceInfo info)
            : base(string.Format("{0}: {1} {2}", GUIStrings.Training, GUIStrings.Drawer, drawerNumber), info)
        {
            this.mHal = hal;
            this.mTargetDrawer = drawerNumber;
            this.mUseNewFoamFile = useNewFoamFile;
            this.mInfo = info;
            this.mSignatureTrainingOnly = false;
            this.mSignatureTrainingRequest = null;
        }

        /// <summary>
        /// Signature-only training; the drawer comes from the request and the new foam file is not
        /// used.
        /// </summary>
        public DrawerFoamTrainingOverlayVM(PocketSignatureTrainingRequest trainingRequest, IToolboxHAL hal, IDeviceInfo info)
            : base(string.Format("{0}: {1} {2}", GUIStrings.Training, GUIStrings.Drawer, trainingRequest.DrawerNumber), info)
        {
            this.mHal = hal;
            this.mTargetDrawer = trainingRequest.DrawerNumber;
            this.mUseNewFoamFile = false;
            this.mInfo = info;
            this.mSignatureTrainingOnly = true;
            this.mSignatureTrainingRequest = trainingRequest;
        }

        /// <summary>
        /// Cancel is enabled while a step is running, and Finish only when Idle.
        /// </summary>
        protected override bool CancelCommandCanExecute()
        {
            return this.ProcessIsActive;
        }

        protected override bool FinishCommandCanExecute()
        {
            return !this.ProcessIsActive;
        }

        public bool ProcessIsActive
        {
            get
            {
                return this.mProcessIsActive;
            }
            set
            {
                // RefreshCommandCanExecute runs only on a real change, so moving between two
                // active steps does not refresh the commands.
                if (this.mProcessIsActive != value)
                {
                    this.mProcessIsActive = value;
                    this.OnPropertyChanged("ProcessIsActive");
                    ThreadHelper.RefreshCommandCanExecute();
                }
            }
        }

        /// <summary>
        /// Starts the run. It computes the drawer's spacing values, resets to Idle and switches the
        /// device to DrawerTraining mode. Then it logs the start and advances out of Idle.
        /// </summary>
        public override void Activate()
        {
            Log.Write(string.Format("Drawer Training starting for drawer {0}, using {1}", this.mTargetDrawer, this.mUseNewFoamFile ? "new foam" : "old foam"));

            // Drawer numbers are one-based, so drawer 1 reads DrawerCalData[0]; only the first
            // calibration data set is consulted.
            this.mTargetDrawerFidSpacingPixels = this.mHal.CameraCalibrationDataSet[0].DrawerCalData[this.mTargetDrawer - 1].FidSpacingInPixels;
            this.mRequiredBackLineScan = FoamConstants.GetCompleteScanBackLineInPixels(this.mTargetDrawerFidSpacingPixels);

            this.mCurrentState = DrawerTrainingSteps.Idle;
            this.Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.DrawerTraining);
            this.LogTrainingEvents(false, true);
            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Builds start, success or failure entries and saves them in one call. A full-drawer run,
        /// including one with no request yet, writes a single drawer entry. A partial signature run
        /// writes one entry per requested signature that maps to a tool. The callers in this class
        /// never pass message, so a drawer failure entry receives null.
        /// </summary>
        private void LogTrainingEvents(bool finished, bool success, string message = null)
        {
            List<ToolControlSystem.Wcf.WcfEventLog> logInfos = new List<ToolControlSystem.Wcf.WcfEventLog>();
            // A null request means full training, so it counts as full drawer.
            bool isFull = this.mSignatureTrainingRequest?.IsFullDrawer ?? true;

            var optionsString = this.GetOptionsStringForTrainingLog();

            if (isFull)
            {
                // The start entry tells new-foam training apart from a retrain with the current
                // foam.
                if (!finished)
                {
                    if (this.mUseNewFoamFile)
                    {
                        logInfos.Add(TrainingLogBuilder.DrawerNewTools(this.mTargetDrawer, this.mInfo.EventInfo, optionsString));
                    }
                    else
                    {
                        logInfos.Add(TrainingLogBuilder.DrawerStarted(this.mTargetDrawer, this.mInfo.EventInfo, optionsString));
                    }
                }
                else if (success)
                {
                    logInfos.Add(TrainingLogBuilder.DrawerCompleted(this.mTargetDrawer, this.mInfo.EventInfo, optionsString));
                }
                else
                {
                    logInfos.Add(TrainingLogBuilder.DrawerFailed(this.mTargetDrawer, this.mInfo.EventInfo, message));
                }
            }
            else
            {
                // Partial runs open a connection to map each requested signature back to its
                // pocket and tool.
                using (DbConnection conn = DalFactory.GetDbConnection(this.Info.DbConnectionString))
                {
                    conn.Open();
                    WcfToolGetter toolGetter = new WcfToolGetter(conn);
                    PocketsDb pocketsDb = new PocketsDb(conn, false);
                    var pocketsFull = new PocketSignaturesDb(conn, this.Info.CurrentLocation.Id).GetListForDrawer(this.mSignatureTrainingRequest.DrawerNumber)
                                                                           .Select(ps => new PocketSignatureFull(ps, false))
                                                                           .ToList();
                    foreach (PocketSignatureFull stalePocket in this.mSignatureTrainingRequest.RequestedSignatures)
                    {
                        // The stored signature with matching camera ids supplies the pocket id;
                        // that pocket's tool is looked up next, and signatures with no tool are
                        // skipped.
                        int curPocketId = pocketsFull.FirstOrDefault(fts => fts.Signature.CameraIdsMatch(stalePocket.Signature)).DataSignature.PocketID;
                        WcfTool curTool = toolGetter.GetByPocketId(curPocketId);
                        if (curTool != null)
                        {
                            if (!finished)
                            {
                                logInfos.Add(TrainingLogBuilder.ToolStarted(this.mSignatureTrainingRequest.DrawerNumber, curTool.ID, curPocketId, this.mInfo.EventInfo));
                            }
                            else if (success)
                            {
                                logInfos.Add(TrainingLogBuilder.ToolCompleted(this.mSignatureTrainingRequest.DrawerNumber, curTool.ID, curPocketId, this.mInfo.EventInfo));
                            }
                            else
                            {
                                logInfos.Add(TrainingLogBuilder.ToolFailed(this.mSignatureTrainingRequest.DrawerNumber, curTool.ID, curPocketId, this.mInfo.EventInfo));
                            }
                        }
                    }
                }
            }


            this.mInfo.SaveEventLogsToDatabase(logInfos);
        }

        /// <summary>
        /// Builds a short options code for the log. Example: full training with no request gives C
        /// (not signature-only), A and I (a null request defaults to true), and P, so "CAIP". A
        /// signature-only request with TrainAbsents false, CaptureTrainingImage true and
        /// NumPresentsToTrain 0 gives just "I".
        /// </summary>
        private string GetOptionsStringForTrainingLog()
        {
            string optionsString = string.Empty;
            if (!this.mSignatureTrainingOnly)
            {
                optionsString += "C";
            }
            if (this.mSignatureTrainingRequest?.TrainAbsents ?? true)
            {
                optionsString += "A";
            }
            if (this.mSignatureTrainingRequest?.CaptureTrainingImage ?? true)
            {
                optionsString += "I";
            }
            // With a null request the lifted comparison null != 0 is true, so P is appended.
            if (this.mSignatureTrainingRequest?.NumPresentsToTrain != 0)
            {
                optionsString += "P";
            }

            return optionsString;
        }

        /// <summary>
        /// First full-training step. A missing file goes straight to recovery. If the parser
        /// reports item conditions, they are shown and the method returns without advancing. The
        /// run then stays in ParseTargetFoamFile until the user cancels, and OnConfirmCancelResult
        /// treats that state as having nothing pending.
        /// </summary>
        private void LoadAndParseFoamFile()
        {
            this.MessageText = GUIStrings.Importing + ": " + GUIStrings.FoamFile;

            // The new-foam flag picks ftFoamNew or ftFoam for this drawer and device serial
            // number.
            var wcf = new WcfFileTransferRequest { Type = this.mUseNewFoamFile ? FileTypes.ftFoamNew : FileTypes.ftFoam, TypeIndex = this.mTargetDrawer, SerialNumber = this.mInfo.Device.SerialNumber };
            FileTypesLocator locator = new FileTypesLocator(wcf);
            string fileName = locator.FullPath;
            if (!File.Exists(fileName))
            {
                Log.Write(Log.Type.lerror, "File not found, cancelling.");
                this.MessageText = GUIStrings.ItemNotFound + ": " + GUIStrings.FoamFile + " (" + GUIStrings.New + ")";
                this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                this.AdvanceCurrentState();
                return;
            }

            this.MessageText = GUIStrings.Analyzing + ": " + GUIStrings.FoamFile;
            this.mParsedFile = FoamFileParser.ParseFoamFile(fileName);

            var fileItemConditions = this.mParsedFile.FoamItems.Where(fi => fi.Condition != null).ToList();
            if (fileItemConditions.Count > 0)
            {
                this.MessageText = string.Join("\n", fileItemConditions.Select(er => er.Condition.DisplayString()));
                return;
            }



            this.ImageSource = this.mParsedFile.GetImageSource();
            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Chooses what the target is compared against. With a new foam file, the previous file is
        /// the current ftFoam file, if it exists; otherwise the target itself is the previous file.
        /// The previous file counts as valid only if it matches the drawer's database pockets. A
        /// mismatch pauses for a Continue/Cancel prompt, and a missing file continues with no old
        /// list.
        /// </summary>
        private void CheckForMatchingOldFoamFile()
        {
            // Reset first, so a missing or mismatched previous file leaves the comparison without
            // old items.
            this.mOldFoamFileIsValid = false;

            ParsedFoamFile previousRawFile = null;
            if (this.mUseNewFoamFile)
            {
                var wcf = new WcfFileTransferRequest { Type = FileTypes.ftFoam, TypeIndex = this.mTargetDrawer, SerialNumber = this.mInfo.Device.SerialNumber };
                FileTypesLocator locator = new FileTypesLocator(wcf);
                string prevFileName = locator.FullPath;
                if (!File.Exists(prevFileName))
                {
                    Log.Write("Previous foam file " + prevFileName + " does not exist.");
                    // A missing previous file only sets a warning; training continues with
                    // previousRawFile null.
                    this.MessageText = GUIStrings.PreviousFoamFileMissing + " " + GUIStrings.TrainingToolsReplaceWarning;
                }
                else
                {
                    this.MessageText = GUIStrings.Analyzing + ": " + GUIStrings.Previous + " " + GUIStrings.FoamFile;
                    previousRawFile = FoamFileParser.ParseFoamFile(prevFileName);
                }
            }
            else
            {
                previousRawFile = this.mParsedFile;
            }

            bool foamMatchesDb = false;
            if (previousRawFile != null)
            {
                using (DbConnection conn = DalFactory.GetDbConnection(this.mInfo.DbConnectionString))
                {
                    conn.Open();
                    foamMatchesDb = FoamComparer.CompareFoamItemListToDrawerPockets(previousRawFile.FoamItems, this.mTargetDrawer, this.mInfo.DeviceLocation.Id, conn);
                }

                if (!foamMatchesDb)
                {
                    Log.Write("Previous foam file does NOT match database, prompting user to accept or cancel");
                    DialogOverlayVM prompt = new DialogOverlayVM(
                        GUIStrings.PreviousFoamFileDoesNotMatchDatabase + " " + GUIStrings.TrainingToolsReplaceWarning,
                        this.mInfo,
                        this.OnPromptToContinueTrainingWithNoOldFoamMatchResponse,
                        GUIStrings.Continue,
                        GUIStrings.Cancel);
                    prompt.Launch();
                    // The prompt's response handler continues the run, so nothing advances here.
                    return;
                }

                this.mOldFoamFileIsValid = true;
            }

            this.CompareFoamFilesAndAdvance(previousRawFile);
        }

        /// <summary>
        /// Continue compares against no old items. Cancel throws a user-cancel exception, which
        /// ExceptionDisplayHandler reports before its fallback enters recovery.
        /// </summary>
        private void OnPromptToContinueTrainingWithNoOldFoamMatchResponse(bool accepted)
        {
            Log.Write("User response: " + (accepted ? "accepted" : "cancel"));
            ExceptionHelper.ExceptionDisplayHandler(
                ConditionLocations.emUserCancel,
                this.mInfo,
                () =>
                {
                    if (accepted)
                    {
                        this.CompareFoamFilesAndAdvance(null);
                    }
                    else
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.ecCancel, ConditionLocations.emUserCancel));
                    }
                },
                () => { this.RecoverAfterError(); });
        }

        /// <summary>
        /// Both comparisons use the same target items. On the accept-mismatch path previousRawFile
        /// can be non-null while the flag is false, and the flag keeps it out of the comparison;
        /// when the flag is true previousRawFile is never null.
        /// </summary>
        private void CompareFoamFilesAndAdvance(ParsedFoamFile previousRawFile)
        {
            this.mFoamChanges = FoamComparer.CompareFoamItemListsToolTypes(this.mParsedFile.FoamItems, this.mOldFoamFileIsValid ? previousRawFile.FoamItems : null);
            Log.Write(this.mFoamChanges.LogInfo());
            this.mFoamChangesGrouped = FoamComparer.CompareFoamItemsGrouped(this.mParsedFile.FoamItems, this.mOldFoamFileIsValid ? previousRawFile.FoamItems : null);
            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Unlocks maintenance so camera image options can change; the helper is kept in
        /// mBoxModeChanger so a cancel can stop it.
        /// </summary>
        private void SetModeForFullResolutionOptions()
        {
            this.mBoxModeChanger = new ToolBoxSecureHelper(this.mInfo, SystemModes.smMaintenanceUnlocked, this.OnToolBoxSecureHelperMaintUnlockResult);
            this.mHal.SetSystemModeManaged(this.mBoxModeChanger);
        }

        /// <summary>
        /// A cancel result advances without changing state; after a confirmed cancel the state is
        /// already WaitingForCancelProcessToComplete. mRequiresImageOptionsRestore is still false
        /// then, so recovery skips the restore. Other failures show an error and enter recovery
        /// once it is dismissed.
        /// </summary>
        private void OnToolBoxSecureHelperMaintUnlockResult(ConditionCodes result)
        {
            this.mBoxModeChanger = null;
            if (result == ConditionCodes.ecSuccess)
            {
                this.SendSetFullResolutionCommand();
            }
            else if (result == ConditionCodes.ecCancel)
            {
                this.AdvanceCurrentState();
            }
            else
            {
                ErrorMessageOverlayVM errorMessage = new ErrorMessageOverlayVM(
                    new ConditionInfo(result, ConditionLocations.emDrawerTraining),
                    this.mInfo,
                    () =>
                    {
                        this.MessageText = GUIStrings.Error;
                        this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                        this.AdvanceCurrentState();
                    });
                errorMessage.Launch();
            }
        }

        /// <summary>
        /// The restore flag is set before sending, so a failure in any camera still leads to a
        /// restore during recovery. Each camera gets its own queue with one full-resolution
        /// command, and the combined result arrives in OnSendSetFullResolutionAllCamsCommandResult.
        /// </summary>
        private void SendSetFullResolutionCommand()
        {
            this.mRequiresImageOptionsRestore = true;
            new MultiHardwareCommandQueues(
                this.mHal.CameraSetInterface.Select(
                    cam => new HardwareCommandQueue(
                        cam,
                        ConditionLocations.emCameraSetInterface,
                        new List<IHardwareCommandProvider>
                            {
                                new SetAuditImageOptionsCommand(ImageStorageOptions.istFullResolution, true)
                            })).ToList(),
                this.OnSendSetFullResolutionAllCamsCommandResult);
        }

        /// <summary>
        /// Success goes on to production mode, still inside the full-resolution step; the state
        /// advances only from the production-mode result.
        /// </summary>
        private void OnSendSetFullResolutionAllCamsCommandResult(ConditionInfo result)
        {
            if (result.Condition == ConditionCodes.ecSuccess)
            {
                this.SendEnterProductionModeCommand();
            }
            else
            {
                ErrorMessageOverlayVM errorMessage = new ErrorMessageOverlayVM(
                    new ConditionInfo(result.Condition, ConditionLocations.emDrawerTrainingSetFullResolution),
                    this.mInfo,
                    () =>
                    {
                        this.MessageText = GUIStrings.Error;
                        this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                        this.AdvanceCurrentState();
                    });
                errorMessage.Launch();
            }
        }

        /// <summary>
        /// Production mode comes before the image capture step.
        /// </summary>
        private void SendEnterProductionModeCommand()
        {
            this.mHal.SetSystemModeManaged(new ToolBoxOpenHelper(this.mInfo, SystemModes.smProduction, this.OnSendEnterProductionModeResult));
        }

        private void OnSendEnterProductionModeResult(ConditionCodes result)
        {
            if (result == ConditionCodes.ecSuccess)
            {
                this.AdvanceCurrentState();
            }
            else
            {
                ErrorMessageOverlayVM errorMessage = new ErrorMessageOverlayVM(
                    new ConditionInfo(result, ConditionLocations.emDrawerTrainingEnterProductionMode),
                    this.mInfo,
                    () =>
                    {
                        this.MessageText = GUIStrings.Error;
                        this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                        this.AdvanceCurrentState();
                    });
                errorMessage.Launch();
            }
        }

        /// <summary>
        /// The prompt depends on the foam: if any item is a ProfilePolygon the user is asked to
        /// position the unplugged tool, otherwise to open the drawer an inch. The grabber gets the
        /// back-line scan length from Activate, and its status text is forwarded to MessageText.
        /// </summary>
        private void StartCapturingDrawerImage()
        {
            var translatedDescription = this.mParsedFile.FoamItems.Any(fi => fi.Type == FoamObjectTypes.ProfilePolygon) ? SoundFiles.amsfPositionUnpluggedTool : SoundFiles.amsfOpenDrawer1Inch;
            var promptString = translatedDescription.GetLocalizedText(this.mInfo.SelectedLanguage);
            this.mImageGrabber = new ToolBoxDrawerImageHelper(
                this.mTargetDrawer,
                this.mRequiredBackLineScan,
                this.mInfo,
                this.OnImageGrabberResult,
                GUIStrings.Drawer + ": " + this.mTargetDrawer + "\n" + promptString,
                translatedDescription);
            this.mImageGrabber.StatusUpdated += this.OnImageGrabberStatusUpdated;
            this.mHal.SetSystemModeManaged(this.mImageGrabber);
        }

        private void OnImageGrabberStatusUpdated(string status)
        {
            this.MessageText = status;
        }

        /// <summary>
        /// Unhooks and drops the grabber before branching, so a later cancel does not reach it. On
        /// success the full bitmap is kept for alignment and a half-size copy for display. On
        /// failure, including a cancel, an error is shown and the run enters recovery. Capture
        /// follows the full-resolution step, so that recovery also restores image options.
        /// </summary>
        private void OnImageGrabberResult(ConditionCodes result, System.Drawing.Bitmap image)
        {
            this.mImageGrabber.StatusUpdated -= this.OnImageGrabberStatusUpdated;
            this.mImageGrabber = null;

            if (result == ConditionCodes.ecSuccess)
            {
                this.mDrawerImage = image;
                this.mDrawerImageSource = this.ConvertBitImageToImageSource(this.mDrawerImage, true);
            }
            else
            {
                new ErrorMessageOverlayVM(new ConditionInfo(result, ConditionLocations.emAudit), this.mInfo).Launch();
                this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
            }

            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Halves the image when it is wider than 3000 pixels or when forced; integer halving turns
        /// 4001x3001 into 2000x1500. The result is written as BMP to memory and decoded into a
        /// BitmapImage. OnLoad caching reads the whole stream during EndInit, so the image no
        /// longer needs the stream after the using block. Freeze lets other threads use it.
        /// </summary>
        private ImageSource ConvertBitImageToImageSource(System.Drawing.Bitmap image, bool forceHalfRes)
        {
            Bitmap resizedImage;
            // The non-short-circuit | evaluates both sides but gives the same result as ||.
            if (image.Width > 3000 | forceHalfRes)
            {
                Size destSize = new Size(image.Width / 2, image.Height / 2);
                resizedImage = new Bitmap(destSize.Width, destSize.Height);
                using (Graphics g = Graphics.FromImage(resizedImage))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, 0, 0, destSize.Width, destSize.Height);
                }
            }
            else
            {
                resizedImage = image;
            }

            using (var memory = new MemoryStream())
            {
                resizedImage.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }

        /// <summary>
        /// Aligns the captured bitmap to the parsed foam on a background worker; progress text goes
        /// to MessageText.
        /// </summary>
        private void StartAlignerProcess()
        {
            this.mAlignerBGW = new Aligner(this.mParsedFile, this.mDrawerImage, this.mTargetDrawerFidSpacingPixels, this.mTargetDrawer);
            this.mAlignerBGW.ProgressChanged += this.OnAlignerProgressChanged;
            this.mAlignerBGW.RunWorkerCompleted += this.OnAlignerCompleted;
            this.mAlignerBGW.RunWorkerAsync();
        }

        private void OnAlignerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.MessageText = (string)e.UserState;
        }

        /// <summary>
        /// Releases the worker first so CancelPendingBackgroundWorker no longer sees it. Errors
        /// enter recovery, with a dedicated overlay for alignment exceptions and the general error
        /// overlay for ToolControlException. A cancel already set the recovery state, and success
        /// moves on to the database step.
        /// </summary>
        private void OnAlignerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.mAlignerBGW.ProgressChanged -= this.OnAlignerProgressChanged;
            this.mAlignerBGW.RunWorkerCompleted -= this.OnAlignerCompleted;
            this.mAlignerBGW.Dispose();
            this.mAlignerBGW = null;

            if (e.Error != null)
            {
                this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                FoamAlignmentException foamAlignException = e.Error as FoamAlignmentException;
                if (foamAlignException != null)
                {
                    new FoamAlignmentErrorOverlayVM(foamAlignException, this.mInfo).Launch();
                }

                ToolControlException generalEvdariaException = e.Error as ToolControlException;
                if (generalEvdariaException != null)
                {
                    new ErrorMessageOverlayVM(generalEvdariaException, this.mInfo).Launch();
                    this.MessageText = ExceptionHelper.DisplayStringForToolControlException(generalEvdariaException);
                }
                else
                {
                    this.MessageText = GUIStrings.Error;
                }
            }
            else if (e.Cancelled)
            {
                this.MessageText = GUIStrings.Cancelled;
            }
            else
            {
                this.MessageText = GUIStrings.Complete;
            }
            
            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Locks maintenance after the capture and before the user reviews the image; the helper is
        /// not kept, so Cancel cannot interrupt it.
        /// </summary>
        private void PutCamerasInMaintenanceLocked()
        {
            this.mHal.SetSystemModeManaged(new ToolBoxSecureHelper(this.mInfo, SystemModes.smMaintenanceLocked, this.OnPutCamerasInMaintenanceLockedResult));
        }

        private void OnPutCamerasInMaintenanceLockedResult(ConditionCodes result)
        {
            if (result == ConditionCodes.ecSuccess)
            {
                this.AdvanceCurrentState();
            }
            else
            {
                ErrorMessageOverlayVM errorMessage = new ErrorMessageOverlayVM(
                    new ConditionInfo(result, ConditionLocations.emDrawerTrainingMaintenanceLocked),
                    this.mInfo,
                    () =>
                    {
                        this.MessageText = GUIStrings.Error;
                        this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                        this.AdvanceCurrentState();
                    });
                errorMessage.Launch();
            }
        }

        /// <summary>
        /// Sends the device's configured storage options back to every camera. The normal run does
        /// this from maintenance-locked mode, and the recovery chain after unlocking maintenance.
        /// </summary>
        private void RestoreImageOptions()
        {
            ImageStorageOptions originalOptions = this.mInfo.DeviceConfig.GetImageStorageOptions();

            new MultiHardwareCommandQueues(
                this.mHal.CameraSetInterface.Select(
                    cam => new HardwareCommandQueue(
                        cam,
                        ConditionLocations.emCameraSetInterface,
                        new List<IHardwareCommandProvider>
                                                {
                                                    new SetAuditImageOptionsCommand(originalOptions, false)
                                                })).ToList(),
                this.OnRestoreImageOptionsResult);
        }

        /// <summary>
        /// Success clears the restore flag, so recovery will not repeat the restore. A failure
        /// during training enters recovery with the flag still set, so recovery retries through an
        /// unlock. A failure inside recovery keeps the state, so the next advance goes on to
        /// production mode.
        /// </summary>
        private void OnRestoreImageOptionsResult(ConditionInfo result)
        {
            if (result.Condition == ConditionCodes.ecSuccess)
            {
                this.mRequiresImageOptionsRestore = false;
                this.AdvanceCurrentState();
            }
            else
            {
                new ErrorMessageOverlayVM(
                    new ConditionInfo(result.Condition, ConditionLocations.emDrawerTraining),
                    this.mInfo,
                    () =>
                    {
                        this.MessageText = GUIStrings.Error;
                        if (this.mCurrentState != DrawerTrainingSteps.RestoringImageOptionsAfterCancel)
                        {
                            this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                        }

                        this.AdvanceCurrentState();
                    }).Launch();
            }
        }

        /// <summary>
        /// Starts the worker that applies the aligned foam to the database and cameras, using the
        /// grouped changes, the drawer's calibration data and the disposition choice. A pause
        /// request is published before it runs; the error path here and a confirmed cancel publish
        /// false.
        /// </summary>
        private void PrepSignatures()
        {
            this.mDbBGW = new AlignedFoamFileProcessorBGW(
                this.mTargetDrawer,
                this.mUseNewFoamFile,
                this.mHal.CameraSetInterface.Cast<IHardwareCommandExecuter>().ToList(),
                this.mInfo,
                this.mHal.CameraCalibrationDataSet[0].DrawerCalData[this.mTargetDrawer - 1],
                this.mParsedFile.FoamItems,
                this.mFoamChangesGrouped,
                false,
                this.mDeactivateOldTools,
                this.mOrphanedToolIds);
            this.mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Publish(true);

            this.MessageText = GUIStrings.Update + ": " + GUIStrings.Database;
            this.mDbBGW.ProgressChanged += this.OnDbBGWProgressChanged;
            this.mDbBGW.RunWorkerCompleted += this.OnDbBGWCompleted;
            this.mDbBGW.RunWorkerAsync();
        }

        private void OnDbBGWProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.MessageText = (string)e.UserState;
        }

        /// <summary>
        /// Detaches the worker before branching. An error lifts the pause request, logs and enters
        /// recovery. A cancel has already put the run in recovery, and success moves on to saving
        /// the foam files.
        /// </summary>
        private void OnDbBGWCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.mDbBGW.ProgressChanged -= this.OnDbBGWProgressChanged;
            this.mDbBGW.RunWorkerCompleted -= this.OnDbBGWCompleted;
            this.mDbBGW.Dispose();
            this.mDbBGW = null;

            if (e.Error != null)
            {
                this.mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Publish(false);
                this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                ToolControlException evdariaException = e.Error as ToolControlException;
                if (evdariaException != null)
                {
                    Log.Write(evdariaException);
                    new ErrorMessageOverlayVM(evdariaException, this.mInfo).Launch();
                    this.MessageText = ExceptionHelper.DisplayStringForToolControlException(evdariaException);
                }
                else
                {
                    Log.Write(e.Error);
                    this.MessageText = GUIStrings.Error;
                }
            }
            else if (e.Cancelled)
            {
                this.MessageText = GUIStrings.Cancelled;
            }

            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Writes the parsed target as ftFoamOriginal. For new-foam training it then replaces the
        /// ftFoam file with the ftFoamNew file, deleting the old one first because File.Move fails
        /// when the destination exists. Each written file is then handed to
        /// FileTransferGuiRequester before advancing.
        /// </summary>
        private void SaveNewFoamFiles()
        {
            var fileTransferRequest = new WcfFileTransferRequest { Type = FileTypes.ftFoamOriginal, TypeIndex = this.mTargetDrawer, SerialNumber = this.mInfo.Device.SerialNumber };
            FoamFileParser.WriteToFile(
                new FileTypesLocator(fileTransferRequest).FullPath,
                this.mTargetDrawer,
                this.mParsedFile);
            WcfFileTransferRequest foamNewTransfer = null;
            if (this.mUseNewFoamFile)
            {
                var tempNewTransferRequest = new WcfFileTransferRequest { Type = FileTypes.ftFoamNew, TypeIndex = this.mTargetDrawer, SerialNumber = this.mInfo.Device.SerialNumber };
                string tempFoamNewPath = new FileTypesLocator(tempNewTransferRequest).FullPath;
                foamNewTransfer = new WcfFileTransferRequest { Type = FileTypes.ftFoam, TypeIndex = this.mTargetDrawer, SerialNumber = this.mInfo.Device.SerialNumber };
                string finalFoamFilePath = new FileTypesLocator(foamNewTransfer).FullPath;
                if (File.Exists(finalFoamFilePath))
                {
                    File.Delete(finalFoamFilePath);
                }

                File.Move(tempFoamNewPath, finalFoamFilePath);
            }

            LogInfo logInfo = new LogInfo(this.Info.DbConnectionString, this.Info.CurrentEmployee.Id, DateTime.UtcNow);
            new FileTransferGuiRequester(fileTransferRequest, -1).ManageUpdate(logInfo, this.Info.EventManager);
            if (foamNewTransfer != null)
            {
                new FileTransferGuiRequester(foamNewTransfer, -1).ManageUpdate(logInfo, this.Info.EventManager);
            }

            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Used by both the normal run and recovery; the result callback tells them apart by the
        /// current state.
        /// </summary>
        private void ReturnToProductionMode()
        {
            this.mHal.SetSystemModeManaged(new ToolBoxOpenHelper(this.mInfo, SystemModes.smProduction, this.OnReturnToProductionModeResult));
        }

        /// <summary>
        /// A failure during training moves into recovery. A failure during recovery still
        /// finishes recovery.
        /// </summary>
        private void OnReturnToProductionModeResult(ConditionCodes result)
        {
            if (result == ConditionCodes.ecSuccess)
            {
                this.AdvanceCurrentState();
            }
            else
            {
                this.MessageText = GUIStrings.Error + ": production mode";
                new ErrorMessageOverlayVM(
                    new ConditionInfo(result, ConditionLocations.emDrawerTrainingEnterProductionMode),
                    this.mInfo,
                    () =>
                    {
                        // A failure in the normal run enters recovery with the restore flag
                        // already cleared by the earlier restore step, so recovery only retries
                        // production mode.
                        if (this.mCurrentState != DrawerTrainingSteps.RestoringProductionModeAfterCancel)
                        {
                            this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                        }

                        this.AdvanceCurrentState();
                    }).Launch();
            }
        }

        /// <summary>
        /// Builds the signature list from every pocket signature of the drawer, inside a
        /// transaction scope, and flags those whose pocket holds a pallet. Full training creates
        /// the request here, a full-drawer signature-only request takes the fresh list, and a
        /// partial request keeps its own list. The run's drawer image and disposition settings are
        /// attached before the trainer worker starts.
        /// </summary>
        private void StartCollectingSignatures()
        {
            List<PocketSignatureFull> requestedPocketSignaturesList;
            using (TransactionScope tr = new TransactionScope())
            {
                using (DbConnection conn = DalFactory.GetDbConnection(this.mInfo.DbConnectionString))
                {
                    conn.Open();
                    // Pocket ids that this drawer's pallets point to; a signature whose pocket is
                    // among them is marked as having an old pallet.
                    var pocketIdsInUse = new WcfPalletGetter(conn).FilterByDrawerNumber(this.mTargetDrawer).Select(p => p.PalletPocketID).Distinct();
                    var allSignaturesList = new PocketSignaturesDb(conn, this.mInfo.DeviceLocation.Id).GetListForDrawer(this.mTargetDrawer);

                    requestedPocketSignaturesList = new List<PocketSignatureFull>(allSignaturesList.Count);
                    foreach (WcfPocketSignature pocketSig in allSignaturesList)
                    {
                        bool hasOldPallet = pocketIdsInUse.Contains(pocketSig.PocketID);
                        requestedPocketSignaturesList.Add(new PocketSignatureFull(pocketSig, hasOldPallet));
                    }
                }

                tr.Complete();
            }

            if (this.mSignatureTrainingRequest == null)
            {
                this.mSignatureTrainingRequest = new PocketSignatureTrainingRequest(this.mTargetDrawer, true, 3, true, true, true, requestedPocketSignaturesList);
            }
            else if (this.mSignatureTrainingRequest.IsFullDrawer)
            {
                this.mSignatureTrainingRequest.RequestedSignatures = requestedPocketSignaturesList;
            }

            // Fills the image only when the request has none and this run captured one;
            // signature-only runs do not capture.
            if (this.mSignatureTrainingRequest.UniquePocketSelectDrawerImage == null && this.mDrawerImageSource != null)
            {
                this.mSignatureTrainingRequest.UniquePocketSelectDrawerImage = this.mDrawerImageSource;
            }

            this.mSignatureTrainingRequest.DeactivateRemainingOrphanTools = this.mDeactivateOldTools;
            this.mSignatureTrainingRequest.OrphanToolIds = this.mOrphanedToolIds;
            this.mSignatureCollectorBGW = new SignatureTrainerBGW(this.mSignatureTrainingRequest, this.mHal, this.mInfo);
            this.mSignatureCollectorBGW.ProgressChanged += this.OnSignatureCollectorProgressChanged;
            this.mSignatureCollectorBGW.RunWorkerCompleted += this.OnSignatureCollectorCompleted;
            this.mSignatureCollectorBGW.RunWorkerAsync();
        }

        private void OnSignatureCollectorProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.MessageText = (string)e.UserState;
        }

        /// <summary>
        /// Last step of both run types. Errors enter recovery, a cancel has already done so, and
        /// success advances to Idle with the success message.
        /// </summary>
        private void OnSignatureCollectorCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.mSignatureCollectorBGW.ProgressChanged -= this.OnSignatureCollectorProgressChanged;
            this.mSignatureCollectorBGW.RunWorkerCompleted -= this.OnSignatureCollectorCompleted;
            this.mSignatureCollectorBGW.Dispose();
            this.mSignatureCollectorBGW = null;

            if (e.Error != null)
            {
                this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                ToolControlException evdariaException = e.Error as ToolControlException;
                if (evdariaException != null)
                {
                    this.MessageText = ExceptionHelper.DisplayStringForToolControlException(evdariaException);
                }
                else
                {
                    this.MessageText = GUIStrings.Error;
                }
            }
            else if (e.Cancelled)
            {
                this.MessageText = GUIStrings.Cancelled;
            }

            this.AdvanceCurrentState();
        }

        /// <summary>
        /// Recovery must unlock maintenance before camera options can be restored; this helper is
        /// kept in its own field so a repeated Cancel press can stop it.
        /// </summary>
        private void ReturnToMaintenanceModeForOptionRestoreAfterCancel()
        {
            this.mBoxModeChangerDuringCancel = new ToolBoxSecureHelper(this.mInfo, SystemModes.smMaintenanceUnlocked, this.OnReturnToMaintenanceModeForOptionRestoreAfterCancelResult);
            this.mHal.SetSystemModeManaged(this.mBoxModeChangerDuringCancel);
        }

        /// <summary>
        /// Success starts the restore, whose callback advances. Failure abandons the restore by
        /// clearing the flag, then advances to production mode once the error is dismissed.
        /// </summary>
        private void OnReturnToMaintenanceModeForOptionRestoreAfterCancelResult(ConditionCodes result)
        {
            this.mBoxModeChangerDuringCancel = null;
            if (result == ConditionCodes.ecSuccess)
            {
                Log.Write("Entered maintenance unlocked successfully, about to restore image options");
                this.RestoreImageOptions();
            }
            else
            {
                Log.Write(string.Format("Failed to enter maintenance unlocked successfully {0}, continuing", result));
                this.mRequiresImageOptionsRestore = false;
                new ErrorMessageOverlayVM(
                    new ConditionInfo(result, ConditionLocations.emDrawerTrainingRestoreAfterCancel),
                    this.mInfo,
                    () =>
                    {
                        this.MessageText = GUIStrings.Error;
                        this.AdvanceCurrentState();
                    }).Launch();
            }
        }

        /// <summary>
        /// Idle closes the overlay. The first cancel of an active run asks for confirmation. A
        /// repeated cancel only updates the message, and interrupts the recovery unlock if that is
        /// running.
        /// </summary>
        protected override void CancelCommandExecute()
        {
            if (this.mCurrentState == DrawerTrainingSteps.Idle)
            {
                Log.Write("User input, closing");
                this.OnFinished();
            }
            else if (!this.mWasCancelled)
            {
                Log.Write("User input, asking for confirmation");
                DialogOverlayVMFactory.Create(DialogOverlayOptions.Confirmation, this.mInfo, this.OnConfirmCancelResult).Launch();
            }
            else
            {
                Log.Write("User input, already waiting for cancel");
                this.MessageText = GUIStrings.Cancelled + " ... " + GUIStrings.Waiting;
                if (this.mCurrentState == DrawerTrainingSteps.RestoringImageOptionsAfterCancel)
                {
                    this.CancelPendingBackgroundWorker();
                }
            }
        }

        /// <summary>
        /// On confirmation it lifts the pause request and marks the run cancelled. It then moves to
        /// the recovery state and cancels running work, whose callbacks then advance.
        /// </summary>
        protected void OnConfirmCancelResult(bool cancelConfirmed)
        {
            Log.Write(string.Format("User response to cancelConfirmed: {0}", cancelConfirmed));
            if (cancelConfirmed)
            {
                this.mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Publish(false);
                this.MessageText = GUIStrings.Cancelled + " ... " + GUIStrings.Waiting;
                this.mWasCancelled = true;
                // In ParseTargetFoamFile no worker or hardware callback is outstanding, so nothing
                // else would advance. Other states rely on the cancelled operation's completion
                // callback.
                bool nothingPending = this.mCurrentState == DrawerTrainingSteps.ParseTargetFoamFile;
                this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                this.CancelPendingBackgroundWorker();
                if (nothingPending)
                {
                    this.AdvanceCurrentState();
                }
            }
        }

        /// <summary>
        /// Shows the half-size capture for approval, and the response handler advances. If the
        /// launch fails, the fallback advances to the next step without an answer.
        /// </summary>
        private void PromptUserToApproveTrainingImage()
        {
            Log.Write("Prompting user to approve training image");
            ExceptionHelper.ExceptionDisplayHandler(
                ConditionLocations.emDrawerTrainingApproveImage,
                this.mInfo,
                () =>
                    {
                        new DeviceImageWithPromptVM(
                                this.mDrawerImageSource,
                                GUIStrings.TrainingImageConfirmPrompt,
                                this.OnUserTrainingImageApprovedResponse,
                                this.mInfo,
                                new SoundInfo(SoundFiles.amsfCollectTrainingDataPrompt))
                            .Launch();
                    },
                () => { this.AdvanceCurrentState(); });
        }

        /// <summary>
        /// Rejection counts as a cancel, so a later Cancel press skips the confirmation. Recovery
        /// then restores image options, because capture came after the full-resolution setup.
        /// </summary>
        private void OnUserTrainingImageApprovedResponse(bool approved)
        {
            Log.Write(string.Format("User approval response: {0}", approved));
            if (approved)
            {
                this.AdvanceCurrentState();
            }
            else
            {
                this.mWasCancelled = true;
                this.SetCurrentState(DrawerTrainingSteps.WaitingForCancelProcessToComplete);
                this.AdvanceCurrentState();
            }
        }

        /// <summary>
        /// Requires the comparison to exist. Without a removed-items list the database decides: any
        /// pocket in this drawer at this location means tools may be left over. If no tools are
        /// found the prompt is skipped and mDeactivateOldTools stays false.
        /// </summary>
        private void PromptUserToAutoOrManualDispositionRemovedTools()
        {
            if (this.mFoamChanges == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.emIncorrectMode, ConditionLocations.emDrawerTrainingDisposition, "mFoamChanges is null"));
            }

            bool foundTools;
            if (this.mFoamChanges.RemovedItems == null)
            {
                using (DbConnection conn = DalFactory.GetDbConnection(this.mInfo.DbConnectionString))
                {
                    conn.Open();
                    foundTools = new WcfPocketGetter(conn).FilterByDrawerAndDeviceLocation(this.mTargetDrawer, this.mInfo.DeviceLocation.Id).Count() > 0;
                }
            }
            else
            {
                foundTools = this.mFoamChanges.RemovedItems.Count > 0;
            }


            // The response handler treats true as automatic deactivation and false as keeping old
            // tools active for manual handling.
            if (foundTools)
            {
                Log.Write("Prompting user for manual/auto disposition of removed tools");
                ExceptionHelper.ExceptionDisplayHandler(
                    ConditionLocations.emDrawerTrainingDisposition,
                    this.mInfo,
                    () =>
                    {
                        new DialogOverlayVM(
                                GUIStrings.FoamChangesDispositionOldToolsPrompt,
                                this.mInfo,
                                this.OnUserAutoOrManualDispositionRemovedToolsResponse,
                                GUIStrings.Deactivate,
                                GUIStrings.ToolIssue)
                            .Launch();
                            this.mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.amsfNone));
                    },
                    () => { this.AdvanceCurrentState(); });
            }
            else
            {
                Log.Write("No removed items, skipping user prompt for manual/auto disposition");
                this.AdvanceCurrentState();
            }
        }

        /// <summary>
        /// Stored for PrepSignatures and the signature request built in StartCollectingSignatures.
        /// </summary>
        private void OnUserAutoOrManualDispositionRemovedToolsResponse(bool useAuto)
        {
            Log.Write("User response: " + (useAuto ? "Auto deactivate old tools" : "Keep old tools active for manual disposition"));
            this.mDeactivateOldTools = useAuto;
            this.AdvanceCurrentState();
        }
        // ReSharper disable once InconsistentNaming
        private enum DrawerTrainingSteps
        {
            /// <summary>
            /// The state before Activate advances, and the end state after success or cancel.
            /// </summary>
            Idle,
            ParseTargetFoamFile,
            ParseOldFoamFile,
            SetFullResolutionImageOptions,
            CapturingTargetDrawerImage,
            SetMaintenanceLockedMode,
            UserApproveTrainingImage,
            UserSelectAutoOrManualDispositionRemovedTools,
            RestoringImageOptions,
            AligningImageToFoam,
            MakingDatabaseChangesSendingRegionsToCameras,
            SavingNewFoamFiles,
            ReturningToProductionMode,
            CollectingSignatures,
            /// <summary>
            /// Entered on errors and cancels. Pending work finishes and its callback advances, and
            /// the switch then picks the recovery branch from mRequiresImageOptionsRestore.
            /// </summary>
            WaitingForCancelProcessToComplete,
            RestoringImageOptionsAfterCancel,
            RestoringProductionModeAfterCancel
        }
    }
}
