/*
 * Runs drawer signature training on a BackgroundWorker thread as a state machine driven by
 * callbacks. OnDoWork attaches the hardware handlers and makes the first transition, then only
 * polls for cancellation or the Complete state. Each later advance happens inside a callback (tool
 * detection summary, box lock, image set, unlock, user dialogs) that calls AdvanceToNextState,
 * which picks the next step from the request flags and prompts through UserPromptCurrentState.
 * Detected colours are written into the request's region StoredSignatures, with the absent
 * signature at index 0 and each present pass at its own index, and each pass's tag data is kept
 * for color tag analysis. A final step saves the signatures to the database in a transaction, and
 * Cleanup detaches the handlers and lifts the service update pause whether the run completes, is
 * cancelled or throws.
 */
namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Transactions;
    using Common;
    using ToolControlDatabase;
    using ToolControlDatabase.ChangeLogging;
    using ToolControlDatabase.DisplayClasses;
    using ToolControlDatabase.Getters;
    using ToolControlDatabase.Update;
    using ToolControlDevice.Hardware.CameraBoard;
    using ToolControlDevice.Hardware.DrawerState;
    using static ToolControlDevice.Events;
    using ToolControlGUI;
    using ToolControlGUI.OpticalToolBox;
    using ToolControlGUI.Shared;
    using ToolControlGUI.Shared.FileManagement;
    using ToolControlGUI.Sound;
    using ToolControlGUI.Tools;
    using ToolControlHardware.Communication.Commands;
    using ToolControlOperations.FileTransfer;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.Interfaces;
    using ToolControlSystem.LocalizedText;
    using ToolControlSystem.Wcf;
    using ToolControlDatabase.UserDefinedFields;

    /// <summary>
    /// Makes Visual Studio open this component class in the code editor rather than a designer
    /// surface.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class SignatureTrainerBGW : BackgroundWorker
    {
        /// <summary>
        /// Carries the drawer, the pocket signatures to fill in and the flags that decide which
        /// steps run. The trainer writes trained colours straight into RequestedSignatures and may
        /// clear EnableUniquePocketSelect, so callers see the request object changed after the run.
        /// </summary>
        public class PocketSignatureTrainingRequest: ILoggable
        {
            public List<PocketSignatureFull> RequestedSignatures;
            public bool TrainAbsents;
            public int NumPresentsToTrain;
            public bool IsFullDrawer;
            public int DrawerNumber;
            public bool CaptureTrainingImage;
            public bool EnableUniquePocketSelect;
            /// <summary>
            /// Shown in the unique pocket picker; when null, the drawer's last trained image is
            /// loaded instead.
            /// </summary>
            public System.Windows.Media.ImageSource UniquePocketSelectDrawerImage;
            /// <summary>
            /// Passed to the unique pocket picker together with DeactivateRemainingOrphanTools. The
            /// constructor sets neither, so they stay an empty list and false unless the caller
            /// assigns them.
            /// </summary>
            public List<int> OrphanToolIds = new List<int>();
            public bool DeactivateRemainingOrphanTools;

            public PocketSignatureTrainingRequest(int drawerNumber, bool trainAbsents, int numPresentsToTrain, bool captureTrainingImage, bool isFullDrawer, bool enableUniquePocketSelect, List<PocketSignatureFull> requestedSignatures)
            {
                DrawerNumber = drawerNumber;
                TrainAbsents = trainAbsents;
                NumPresentsToTrain = numPresentsToTrain;
                CaptureTrainingImage = captureTrainingImage;
                IsFullDrawer = isFullDrawer;
                EnableUniquePocketSelect = enableUniquePocketSelect;
                RequestedSignatures = requestedSignatures;
            }

            /// <summary>
            /// Builds a two-line summary of the flags for the log; the signature list and the
            /// orphan ids are left out.
            /// </summary>
            public string LogInfo()
            {
                var bld = new StringBuilder("Training Request ");
                bld.Append($"{nameof(DrawerNumber)} = {DrawerNumber}; ");
                bld.Append($"{nameof(IsFullDrawer)} = {IsFullDrawer}; ");
                bld.Append($"{nameof(TrainAbsents)} = {TrainAbsents}; ");
                bld.Append($"{nameof(NumPresentsToTrain)} = {NumPresentsToTrain}; ");
                bld.Append('\n');
                bld.Append($"{nameof(CaptureTrainingImage)} = {CaptureTrainingImage}; ");
                bld.Append($"{nameof(EnableUniquePocketSelect)} = {EnableUniquePocketSelect}; ");
                bld.Append($"{nameof(DeactivateRemainingOrphanTools)} = {DeactivateRemainingOrphanTools}; ");
                return bld.ToString();
            }
        }

        /// <summary>
        /// Steps of a run in the order they can occur. AdvanceToNextState skips any step the
        /// request doesn't need, and Complete ends the polling loop in OnDoWork.
        /// </summary>
        private enum SignatureTrainingSteps
        {
            StartTraining,
            GetAbsentSignatures,
            GetPalletAbsentSignatures,
            IdentifyUniqueToolLocations,
            GetPresentSignatures,
            GetTrainingImage,
            AnalyzeColorTags,
            DatabaseUpdate,
            Complete
        }

        private readonly IToolboxHAL mHal;
        private readonly PocketSignatureTrainingRequest mTrainingRequest;
        private SignatureTrainingSteps mCurrentState;
        private readonly bool mIsTrainingPallets;
        /// <summary>
        /// One-based present pass counter. It doubles as the StoredSignatures index for that pass,
        /// because index 0 holds the absent signature.
        /// </summary>
        private int mCurrentPresentSignatureStep = 1;
        /// <summary>
        /// Set once the box has been locked, imaged and unlocked, so GetPresentSignatures starts
        /// the image capture only once per run.
        /// </summary>
        private bool mTrainingImageIsAcquired = false;
        private readonly IDeviceInfo mInfo;
        /// <summary>
        /// Non-null only while a lock started by StartTrainingImageCapture is pending, so the
        /// cancel path knows there is a lock to abort.
        /// </summary>
        private ToolBoxSecureHelper mBoxLocker;
        /// <summary>
        /// Holds one tag list per present pass, indexed by pass minus one. The array is sized by
        /// NumPresentsToTrain, so it is empty when no present passes run.
        /// </summary>
        private readonly List<TagRegionData>[] mTagDetectionData;

        /// <summary>
        /// Serializes detection summary handling, so two events can't both process data and advance
        /// the state at the same time.
        /// </summary>
        private readonly object mDetectionEventLock = new object();
        // used to wait to allow callbacks to execute
        private readonly AutoResetEvent callbackWaitHandle = new AutoResetEvent(false); 

        /// <summary>
        /// Validates the request before keeping it, then derives the run flags from it. The HAL
        /// check comes last and names the first missing part in the exception.
        /// </summary>
        public SignatureTrainerBGW(PocketSignatureTrainingRequest trainingRequest, IToolboxHAL hal, IDeviceInfo info)
        {
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            mInfo = info;
            ThrowIfTrainingRequestIsInvalid(trainingRequest);
            mTrainingRequest = trainingRequest;
            // No present passes means no unique pocket step either; this edits the caller's
            // request object.
            if (mTrainingRequest.NumPresentsToTrain == 0)
            {
                mTrainingRequest.EnableUniquePocketSelect = false;
            }
            // Pallets get their own absent step only when absents are trained and any requested
            // signature is a pallet.
            mIsTrainingPallets = mTrainingRequest.RequestedSignatures.Any(rs => rs.IsPallet) && mTrainingRequest.TrainAbsents;
            mTagDetectionData = new List<TagRegionData>[mTrainingRequest.NumPresentsToTrain];
            mHal = hal;
            // The detection and drawer state providers are needed from the first step. The message
            // names the first null part, checking the HAL first.
            if (mHal == null || mHal.ToolDetectEventProvider == null || mHal.DrawerStateChangeProvider == null)
            {
                Log.Write(Log.Type.ERROR, "HAL or required element is null, cannot proceed");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.NullValue, ConditionLocations.SignatureTrainerBGW, mHal == null ? "HAL" : mHal.ToolDetectEventProvider == null ? "ToolDetectEventProvider" : "DrawerStateChangeProvider"));
            }
        }

        /// <summary>
        /// Rejects a null request or signature list, a drawer number outside 1 to 14, and a request
        /// that skips absent training while any region has no stored signature. Without the last
        /// check, a region with an empty list would get its first present signature appended at
        /// index 0, the slot that belongs to the absent signature.
        /// </summary>
        private void ThrowIfTrainingRequestIsInvalid(PocketSignatureTrainingRequest request)
        {
            if(request == null || request.RequestedSignatures == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidValue, ConditionLocations.SignatureTrainerBGW, request == null ? "request null" : "request no sigs"));
            }
            if (request.DrawerNumber < 1 || request.DrawerNumber > 14)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidValue, ConditionLocations.SignatureTrainerBGW, $"drawer {request.DrawerNumber}"));
            }
            if (!request.TrainAbsents && request.RequestedSignatures.Any(s => s.Signature.Regions.Any(r => r.StoredSignatures.Count == 0)))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidValue, ConditionLocations.SignatureTrainerBGW, $"missing absent signatures"));
            }
        }

        /// <summary>
        /// Undoes the setup done by OnDoWork and StartTrainingImageCapture: it lifts the service
        /// update pause and detaches the three hardware handlers. It is called from a finally
        /// block, so it runs on success, cancellation and error alike.
        /// </summary>
        private void Cleanup()
        {
            mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Publish(false);
            mHal.ToolDetectEventProvider.ToolDetectionSummaryEvent -= OnToolDetectionSummaryEvent;
            mHal.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChangedEvent;
            mHal.StitchedImageProvider.ImageSetCompleted -= OnImageSetCompleted;
        }

        /// <summary>
        /// Runs on the worker thread but drives no step itself after the first one. The callbacks
        /// move the state, and this loop only watches for Complete or a cancel request.
        /// </summary>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            try
            {
                // Pauses pending service updates for the whole run; Cleanup publishes false to
                // release the pause.
                mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Publish(true);
                Log.Write(mTrainingRequest.LogInfo());
                if (mIsTrainingPallets)
                {
                    Log.Write("Pallet absent signatures will be taken");
                }
                // The handlers are attached before the first prompt, so a detection summary that
                // arrives right after it is handled.
                mHal.ToolDetectEventProvider.ToolDetectionSummaryEvent += OnToolDetectionSummaryEvent;
                mHal.DrawerStateChangeProvider.DrawerStateChangedEvent += OnDrawerStateChangedEvent;
                mCurrentState = SignatureTrainingSteps.StartTraining;
                // From StartTraining this picks the first real step from the request flags and
                // prompts for it. A request with nothing to do goes straight to Complete, and the
                // loop body never runs.
                AdvanceToNextState();
                while (mCurrentState != SignatureTrainingSteps.Complete)
                {
                    // A cancel can come from the UI or from CancelAsync in a lock or unlock
                    // callback. Any pending lock is aborted first, then the throw leaves the loop,
                    // and BackgroundWorker reports the exception as the run's error.
                    if (CancellationPending)
                    {
                        Log.Write(Log.Type.WARNING, "User cancelled process");
                        if (mBoxLocker != null)
                        {
                            ReportProgress(0, "Cancelling process");
                            mBoxLocker.Cancel(false);
                        }
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.UserCancelled, ConditionLocations.SignatureTrainerBGW, $"{mCurrentState}"));
                    }

                    // Waits at most one second per round, so a cancel or completion is noticed
                    // within about a second.
                    callbackWaitHandle.WaitOne(1000);
                }
                UserPromptCurrentState(); // complete one at the end
            }
            finally
            {
                Cleanup();
            }
        }

        private void OnDrawerStateChangedEvent(DrawerStateChangeData drawerChangeData)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnDrawerStateChangedEventCB, mInfo, () =>
            {
                // don't care, just ignore
                return;
            }, UserPromptGenericError);
        }

        /// <summary>
        /// Arrives from the hardware side. When the summary completes the current step, the state
        /// is advanced while the lock is still held, so the next prompt is issued before another
        /// summary is processed.
        /// </summary>
        private void OnToolDetectionSummaryEvent(ToolDetectionSummaryData detectSummary)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnToolDetectionSummaryEventCB, mInfo, () =>
            {
                lock (mDetectionEventLock)
                {
                    if (ProcessToolDetectionSummaryEvent(detectSummary))
                    {
                        AdvanceToNextState();
                    }
                }
            }, UserPromptGenericError);
        }

        /// <summary>
        /// Receives the result of the lock started for the training image. An Ok result does
        /// nothing here, because OnImageSetCompleted drives the next step. A user cancel becomes a
        /// worker cancel that the OnDoWork loop picks up, and any other failure is thrown unless a
        /// cancel is already pending.
        /// </summary>
        private void OnToolBoxSecureCallback(ConditionCodes result)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnToolBoxSecureCallback, mInfo, () =>
            {
                // Cleared first, so the cancel path in OnDoWork doesn't try to cancel a lock that
                // has already finished.
                mBoxLocker = null;
                if (result != ConditionCodes.Ok)
                {
                    Log.Write(result);
                    if (result == ConditionCodes.UserCancelled)
                    {
                        CancelAsync();
                    }
                    else if (!CancellationPending)
                    {
                        // other error
                        throw new ToolControlException(new ConditionInfo(result, ConditionLocations.OnToolBoxSecureCallback));
                    }
                    // otherwise the cancel will be flagged in the loop
                }
            }, UserPromptGenericError);
        }

        /// <summary>
        /// Receives the stitched images taken after locking. It detaches itself so only one image
        /// set is used, and reattaches the detection handler that StartTrainingImageCapture removed
        /// so later present passes are seen. It then saves and uploads this drawer's closed image
        /// and requests the unlock. First throws when the set holds no closed image for the trained
        /// drawer.
        /// </summary>
        private void OnImageSetCompleted(IEnumerable<DrawerImageData> images)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnImageSetCompletedCB, mInfo, () =>
            {
                mHal.StitchedImageProvider.ImageSetCompleted -= OnImageSetCompleted;
                mHal.ToolDetectEventProvider.ToolDetectionSummaryEvent += OnToolDetectionSummaryEvent;
                DrawerImageData targetImage = images.First(im => im.Drawer == mTrainingRequest.DrawerNumber && im.IsClosedImage);
                SaveTrainingImage(targetImage);
                UnlockBoxAfterGettingImage();
            }, UserPromptGenericError);
        }

        /// <summary>
        /// Receives the result of the unlock after image capture. Ok resumes the state machine from
        /// GetTrainingImage, which leads back to the present passes.
        /// </summary>
        private void OnUnlockBoxResult(ConditionCodes result)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnUnlockBoxResult, mInfo, () =>
            {
                if (result == ConditionCodes.Ok)
                {
                    AdvanceToNextState();
                }
                else
                {
                    Log.Write(result);
                    if (result == ConditionCodes.UserCancelled)
                    {
                        CancelAsync();
                    }
                    else if (!CancellationPending)
                    {
                        // other error
                        throw new ToolControlException(new ConditionInfo(result, ConditionLocations.OnUnlockBoxResult));
                    }
                    // otherwise the cancel will be flagged in the loop
                }
            }, UserPromptGenericError);
        }

        /// <summary>
        /// Handles the color tag confirmation dialog, where a null list skips the database write.
        /// Either way the run moves on to the database update. If the commit throws, the second
        /// delegate launches a warning overlay that carries AdvanceToNextState as its callback.
        /// </summary>
        private void OnUserTagChangesConfirmResponse(List<ColorTagChangeInfo> confirmedChanges)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnUserTagChangesConfirmResponse, mInfo, () =>
            {
                if (confirmedChanges != null)
                {
                    CommitColorTagChangesToDb(confirmedChanges);
                }
                AdvanceToNextState();
            }, () => {
                new MessageOverlayVM(GUIStrings.ColorTagChangesNotAppliedWarning, mInfo, AdvanceToNextState).Launch();
            });
        }

        /// <summary>
        /// Reports a generic retry or cancel text with progress 0; every callback passes it to
        /// ExceptionDisplayHandler.
        /// </summary>
        private void UserPromptGenericError()
        {
            ReportProgress(0, $"{GUIStrings.Error}.\n{GUIStrings.Retry}/{GUIStrings.Cancel}");
        }

        /// <summary>
        /// Saves the drawer's closed image as a JPEG at quality 75 to the local path that
        /// FileTypesLocator derives from the request. The same request object, with the drawer
        /// number as TypeIndex and the current UTC ticks, is then handed to
        /// FileTransferGuiRequester.
        /// </summary>
        private void SaveTrainingImage(DrawerImageData targetImage)
        {
            EncoderParameters myEncoderParameters = new EncoderParameters(1);
            myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);
            // First throws if no JPEG encoder is installed.
            ImageCodecInfo jgpEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            DateTime now = DateTime.UtcNow;
            WcfFileTransferRequest request = new WcfFileTransferRequest 
            { 
                Type = FileTypes.Image, 
                TypeIndex = mTrainingRequest.DrawerNumber, 
                SerialNumber = mInfo.Device.SerialNumber, 
                DownloadFromService = false,
                TimeStampTicks = now.Ticks
            };
            FileTypesLocator imageLocator = new FileTypesLocator(request, null, false);
            // Creates the folder on first use, so Save doesn't fail on a missing directory.
            if (!System.IO.Directory.Exists(imageLocator.Directory))
            {
                System.IO.Directory.CreateDirectory(imageLocator.Directory);
            }
            targetImage.DecodedImage.Save(imageLocator.FullPath, jgpEncoder, myEncoderParameters);

            FileTransferGuiRequester imageUploadRequester = new FileTransferGuiRequester(request);
            imageUploadRequester.ManageUpdate(new LogInfo(mInfo.DbConnectionString), mInfo.EventManager);
        }

        /// <summary>
        /// Returns true only when the summary completes the current step; summaries for other
        /// drawers, or in steps that take no detection data, are ignored. Absent steps write to
        /// StoredSignatures index 0, and present pass k writes to index k. For example, with one
        /// stored absent signature, pass 1 sees Count 1 below 2 and appends at index 1, while a
        /// retrain with three stored entries replaces index 1. A missing or partial region returns
        /// false so the user can reopen the drawer, and the retry rewrites the same indices.
        /// </summary>
        private bool ProcessToolDetectionSummaryEvent(ToolDetectionSummaryData detectSummary)
        {
            bool collectData = true;
            int saveIndex = -1;

            if (detectSummary.Drawer != mTrainingRequest.DrawerNumber)
            {
                return false;
            }
            switch (mCurrentState)
            {
                case SignatureTrainingSteps.GetAbsentSignatures:
                case SignatureTrainingSteps.GetPalletAbsentSignatures:
                    saveIndex = 0;
                    break;
                case SignatureTrainingSteps.GetPresentSignatures:
                    // While waiting in this state, the counter exceeds the pass count only when
                    // NumPresentsToTrain is 0 and just the training image is wanted. Pass 1
                    // already exceeds 0, so a summary with no partial regions returns true and
                    // leads to the image capture.
                    if (mCurrentPresentSignatureStep > mTrainingRequest.NumPresentsToTrain)
                    {
                        // just taking new image, no processing required
                        if (detectSummary.Signatures.Any(s => s.Partial))
                        {
                            // partial rois do not get incremented on the image only command
                            // need to verify camera board told us all tool regions are seen
                            Log.Write($"Partial roi reported for camera region ids: {string.Join(", ", detectSummary.Signatures.Where(s => s.Partial).Select(s => s.CameraRegionID))}");
                            ReportProgress(2, "Not all tool regions seen, make sure the drawer is completely open");
                            return false;
                        }
                        else
                        {
                            Log.Write("Got no partial rois reported, assuming this is acquiring new training image only");
                        }
                        return true;
                    }
                    saveIndex = mCurrentPresentSignatureStep;
                    break;
                default:
                    Log.Write($"Tool detection summary event ignored, state = {mCurrentState}");
                    return false;
            }

            if (!collectData)
            {
                return false;
            }

            // The two absent steps split pocket signatures from pallet signatures, while present
            // passes take every requested signature.
            foreach (var requestedSignature in mTrainingRequest.RequestedSignatures)
            {
                if ((mCurrentState == SignatureTrainingSteps.GetAbsentSignatures && requestedSignature.IsPallet) ||
                    (mCurrentState == SignatureTrainingSteps.GetPalletAbsentSignatures && !requestedSignature.IsPallet))
                {
                    continue;
                }
                foreach (var regionTarget in requestedSignature.Signature.Regions)
                {
                    // Regions are matched to the summary by CameraRegionID, and the first match is
                    // used.
                    SignatureData rSig = detectSummary.Signatures.FirstOrDefault(s => s.CameraRegionID == regionTarget.CameraRegionID);
                    if (rSig == null || rSig.Partial)
                    {
                        Log.Write($"Did not find a complete match for CameraRegionID {regionTarget.CameraRegionID} (camera {regionTarget.CameraNumber}) in reported data");
                        ReportProgress(2, "Did not get a match, make sure the drawer is completely open");
                        return false;
                    }
                    var newTaughtSignature = new ColorSignature { Colors = rSig.Colors };
                    // Appends when the list is shorter than the target index plus one; otherwise
                    // it overwrites the entry at that index.
                    if (regionTarget.StoredSignatures.Count < saveIndex + 1)
                    {
                        regionTarget.StoredSignatures.Add(newTaughtSignature);
                    }
                    else
                    {
                        regionTarget.StoredSignatures[saveIndex] = newTaughtSignature;
                    }
                }
                if (mCurrentState == SignatureTrainingSteps.GetPresentSignatures)
                {
                    // Keeps this pass's tag data for ColorTagAnalysis, in the zero-based slot for
                    // the one-based pass number.
                    mTagDetectionData[mCurrentPresentSignatureStep - 1] = detectSummary.TagData;
                }
            }
            return true;
        }

        /// <summary>
        /// Announces the state just entered. Signature steps publish the simulator collection mode,
        /// report progress with the localized text of the chosen sound prompt and play that prompt.
        /// IdentifyUniqueToolLocations instead opens the pocket picker, or advances at once when
        /// nothing needs picking. The remaining steps only log and report progress.
        /// </summary>
        private void UserPromptCurrentState()
        {
            switch (mCurrentState)
            {
                case SignatureTrainingSteps.StartTraining:
                    break;
                case SignatureTrainingSteps.GetPalletAbsentSignatures:
                    Log.Write("Prompting user to gather pallet absent signatures");
                    mInfo.EventManager.GetEvent<SimulatorDrawerTrainingInfoEvent>().Publish(DrawerSignatureCollectionModes.PresenetSignature);
                    SoundFiles tempLastSoundFile = mTrainingRequest.IsFullDrawer ? SoundFiles.Drawer_Training_FullDrawer_Absent : SoundFiles.Drawer_Training_EnablePalletSignatures_Absent;
                    ReportProgress(0, FormatTextPromptForSoundFile(tempLastSoundFile));
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(tempLastSoundFile));
                    break;
                case SignatureTrainingSteps.GetAbsentSignatures:
                    Log.Write("Prompting user to gather absent signatures");
                    SoundFiles firstSoundFile;
                    if (mIsTrainingPallets)
                    {
                        mInfo.EventManager.GetEvent<SimulatorDrawerTrainingInfoEvent>().Publish(DrawerSignatureCollectionModes.PresenetPalletSignature);
                        firstSoundFile = mTrainingRequest.IsFullDrawer ? SoundFiles.Drawer_Training_FullDrawer_Absent_Pallet : SoundFiles.Drawer_Training_EnablePalletSignatures_Absent_Pallet;
                    }
                    else
                    {
                        mInfo.EventManager.GetEvent<SimulatorDrawerTrainingInfoEvent>().Publish(DrawerSignatureCollectionModes.PresenetSignature);
                        firstSoundFile = mTrainingRequest.IsFullDrawer ? SoundFiles.Drawer_Training_FullDrawer_Absent_Pocket : SoundFiles.Drawer_Training_Tools_Absent;
                    }
                    ReportProgress(10, FormatTextPromptForSoundFile(firstSoundFile));
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(firstSoundFile));
                    break;
                case SignatureTrainingSteps.IdentifyUniqueToolLocations:
                    List<PickUniqueToolPocketTrainingVM.DrawerTrainingUniqueToolPocketIdGroupData> groupsToTrain;
                    // The groups are read and the connection is released before the picker is
                    // shown.
                    using (var db = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        db.Open();
                        groupsToTrain = UniqueToolChecker.GetDrawerTrainingUniqueToolPocketIdGroupData(
                            db,
                            mTrainingRequest.DrawerNumber,
                            mInfo.DeviceLocation.Id,
                            mInfo.UserDefinedFieldCache,
                            new UniqueToolChecker.UniqueToolCheckerOptions(true, true, true, true)
                        );
                    }
                    
                    // With nothing to pick, the step completes at once, which re-enters
                    // AdvanceToNextState from inside this call.
                    if (groupsToTrain.Count == 0)
                    {
                        Log.Write("No unique tools require user identification");
                        OnUniqueToolPocketsPicked(true);
                    }
                    else
                    {
                        Log.Write($"There are unique tools requiring user identification");
                        // The picker calls OnUniqueToolPocketsPicked when it is done. Without a
                        // supplied drawer image, it loads the trained image by drawer number and
                        // device serial number.
                        new PickUniqueToolPocketTrainingVM(
                                groupsToTrain,
                                mInfo,
                                mTrainingRequest.UniquePocketSelectDrawerImage ?? new TrainedDrawerImageGetter(mTrainingRequest.DrawerNumber, mInfo.Device.SerialNumber).ImageSource,
                                mTrainingRequest.OrphanToolIds,
                                mTrainingRequest.DeactivateRemainingOrphanTools,
                                OnUniqueToolPocketsPicked
                            ).Launch();
                    }
                    break;
                case SignatureTrainingSteps.GetPresentSignatures:
                    Log.Write($"Prompting user to gather present signatures {mCurrentPresentSignatureStep}/{mTrainingRequest.NumPresentsToTrain}");
                    mInfo.EventManager.GetEvent<SimulatorDrawerTrainingInfoEvent>().Publish(DrawerSignatureCollectionModes.AbsentSignature);
                    SoundFiles lastSoundFile;
                    if (mTrainingRequest.IsFullDrawer)
                    {
                        // The first pass uses the full prompt, and later passes use the shorter
                        // repeat variants.
                        lastSoundFile = mCurrentPresentSignatureStep == 1 ? SoundFiles.Drawer_Training_FullDrawer : SoundFiles.Drawer_Training_DrawerAgain_Copy;
                    }
                    else if (mIsTrainingPallets && mTrainingRequest.RequestedSignatures.Count > 1)
                    {
                        lastSoundFile = mCurrentPresentSignatureStep == 1 ? SoundFiles.Drawer_Training_EnablePalletSignatures_Present : SoundFiles.Drawer_Training_EnablePalletSignatures_PresentCopy;
                    }
                    else
                    {
                        lastSoundFile = mCurrentPresentSignatureStep == 1 ? SoundFiles.Drawer_Training_Tools : SoundFiles.Drawer_Training_Tools_Copy;
                    }
                    ReportProgress(25, FormatTextPromptForSoundFile(lastSoundFile));
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(lastSoundFile));
                    break;
                case SignatureTrainingSteps.GetTrainingImage:
                    Log.Write("Telling user we are getting the training image");
                    ReportProgress(25, GUIStrings.Locking);
                    break;
                case SignatureTrainingSteps.AnalyzeColorTags:
                    Log.Write("Analyzing color tags");
                    ReportProgress(94, $"{GUIStrings.Analyzing}: {GUIStrings.ColorTagChanges}");
                    break;
                case SignatureTrainingSteps.DatabaseUpdate:
                    Log.Write("Updating database");
                    ReportProgress(95, $"{GUIStrings.Database}: {GUIStrings.Update}");
                    break;
                case SignatureTrainingSteps.Complete:
                    Log.Write("Signature training complete");
                    ReportProgress(100, $"{GUIStrings.Training}: {GUIStrings.Complete}");
                    break;
            }
        }

        /// <summary>
        /// The picker callback; it moves on to the present passes or to the database update.
        /// </summary>
        private void OnUniqueToolPocketsPicked(bool obj)
        {
            AdvanceToNextState();
        }

        /// <summary>
        /// Returns the on-screen text for a sound prompt in the selected language, so the shown
        /// text and the spoken prompt come from the same SoundFiles value.
        /// </summary>
        private string FormatTextPromptForSoundFile(SoundFiles soundPrompt)
        {
            return soundPrompt.GetLocalizedText(mInfo.SelectedLanguage, null);
        }

        /// <summary>
        /// Writes each requested signature back to its pocket row, matched by camera ids, and marks
        /// the drawer's full signature training as complete. All writes share one TransactionScope,
        /// so a signature with no matching row throws before Complete and nothing is committed. The
        /// update event is published after the scope ends, and then the state advances to Complete.
        /// </summary>
        private void UpdateDatabase()
        {
            using (var ts = new TransactionScope())
            {
                using (var db = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    db.Open();
                    PocketSignaturesDb pocketDal = new PocketSignaturesDb(db, mInfo.DeviceLocation.Id);
                    
                    // Select is deferred, so each FirstOrDefault below projects the fetched rows
                    // again into new objects. The object found is changed and saved in the same
                    // iteration.
                    var cachedSignatures = pocketDal.GetListForDrawer(mTrainingRequest.DrawerNumber).Select(ps => new PocketSignatureFull(ps, false));
                    foreach (var updatedSignature in mTrainingRequest.RequestedSignatures)
                    {
                        PocketSignatureFull found = cachedSignatures.FirstOrDefault(cfs => cfs.Signature.CameraIdsMatch(updatedSignature.Signature));
                        if (found == null)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.NullValue, ConditionLocations.UpdateDatabase));
                        }
                        // The whole signature, absent and present entries together, is stored as
                        // one serialized string.
                        found.DataSignature.Signature = SignatureSerializer.SerializeToString(updatedSignature.Signature);
                        pocketDal.Update(found.DataSignature);
                    }
                    // update drawer data
                    var ddDal = new DrawerDataDb(db);
                    var ddData = ddDal.GetByDrawerNumber(mTrainingRequest.DrawerNumber);
                    // A drawer with no data row gets one created, so training completion is
                    // recorded either way.
                    if (ddData == null)
                    {
                        ddData = new WcfDrawerData(mTrainingRequest.DrawerNumber);
                        ddData.FullSignatureTrainingCompleted();
                        ddDal.AddWithPendingUpdate(ddData, mInfo.EventInfo.DeviceLocationId);
                    }
                    else
                    {
                        ddData.FullSignatureTrainingCompleted();
                        ddDal.UpdateWithPendingUpdate(ddData, mInfo.EventInfo.DeviceLocationId);
                    }
                }
                ts.Complete();
            }
            // Published only after the transaction commits, so listeners read the new signatures.
            mInfo.EventManager.GetEvent<DrawerTrainingSignaturesUpdatedEvent>().Publish(mTrainingRequest.DrawerNumber);

            AdvanceToNextState();
        }

        /// <summary>
        /// The only place steps change. Each case picks the next step from the request flags and
        /// prompts for it, and steps that need no user action run their work right away, so one
        /// call can chain through several steps. For example, absents with pallets and pockets, no
        /// unique select, two presents and an image run as: pallet absents, pocket absents, pass 1,
        /// lock and image, pass 2, color tags, database update, Complete.
        /// </summary>
        private void AdvanceToNextState()
        {
            switch (mCurrentState)
            {

                case SignatureTrainingSteps.StartTraining:
                    if (mTrainingRequest.TrainAbsents)
                    {
                        if (mIsTrainingPallets)
                        {
                            mCurrentState = SignatureTrainingSteps.GetPalletAbsentSignatures;
                        }
                        else
                        {
                            mCurrentState = SignatureTrainingSteps.GetAbsentSignatures;
                        }
                    }
                    else if (mTrainingRequest.EnableUniquePocketSelect)
                    {
                        mCurrentState = SignatureTrainingSteps.IdentifyUniqueToolLocations;
                    }
                    else if (mTrainingRequest.NumPresentsToTrain > 0 || mTrainingRequest.CaptureTrainingImage)
                    {
                        mCurrentState = SignatureTrainingSteps.GetPresentSignatures;
                    }
                    else
                    {
                        // A request with no absents, no unique select, no presents and no image
                        // ends here without touching the database.
                        mCurrentState = SignatureTrainingSteps.Complete;
                    }
                    UserPromptCurrentState();
                    break;
                case SignatureTrainingSteps.GetPalletAbsentSignatures:
                    // Pocket absents still follow if any requested signature isn't a pallet; the
                    // branches after that match those of GetAbsentSignatures.
                    if (mTrainingRequest.RequestedSignatures.Any(rs => !rs.IsPallet))
                    {
                        mCurrentState = SignatureTrainingSteps.GetAbsentSignatures;
                        UserPromptCurrentState();
                    }
                    else if (mTrainingRequest.EnableUniquePocketSelect)
                    {
                        mCurrentState = SignatureTrainingSteps.IdentifyUniqueToolLocations;
                        UserPromptCurrentState();
                    }
                    else if (mTrainingRequest.NumPresentsToTrain > 0 || mTrainingRequest.CaptureTrainingImage)
                    {
                        // Reset so the first present pass writes at index 1 and fills tag slot 0.
                        mCurrentPresentSignatureStep = 1;
                        mCurrentState = SignatureTrainingSteps.GetPresentSignatures;
                        UserPromptCurrentState();
                    }
                    else
                    {
                        // Absent-only training skips color tags, because no tag data is collected
                        // without present passes.
                        mCurrentState = SignatureTrainingSteps.DatabaseUpdate;
                        UserPromptCurrentState();
                        UpdateDatabase();
                    }
                    break;
                case SignatureTrainingSteps.GetAbsentSignatures:
                    if (mTrainingRequest.EnableUniquePocketSelect)
                    {
                        mCurrentState = SignatureTrainingSteps.IdentifyUniqueToolLocations;
                        UserPromptCurrentState();
                    }
                    else if (mTrainingRequest.NumPresentsToTrain > 0 || mTrainingRequest.CaptureTrainingImage)
                    {
                        mCurrentPresentSignatureStep = 1;
                        mCurrentState = SignatureTrainingSteps.GetPresentSignatures;
                        UserPromptCurrentState();
                    }
                    else
                    {
                        mCurrentState = SignatureTrainingSteps.DatabaseUpdate;
                        UserPromptCurrentState();
                        UpdateDatabase();
                    }
                    break;
                case SignatureTrainingSteps.IdentifyUniqueToolLocations:
                    if (mTrainingRequest.NumPresentsToTrain > 0 || mTrainingRequest.CaptureTrainingImage)
                    {
                        mCurrentPresentSignatureStep = 1;
                        mCurrentState = SignatureTrainingSteps.GetPresentSignatures;
                        UserPromptCurrentState();
                    }
                    else
                    {
                        mCurrentState = SignatureTrainingSteps.DatabaseUpdate;
                        UserPromptCurrentState();
                        UpdateDatabase();
                    }
                    break;
                case SignatureTrainingSteps.GetPresentSignatures:
                    // we start present steps on 1
                    if (mTrainingRequest.CaptureTrainingImage && !mTrainingImageIsAcquired)
                    {
                        // The image is captured after the first detection in this state, before
                        // the counter moves. GetTrainingImage later re-enters here with the flag
                        // set, and the counter then advances.
                        mCurrentState = SignatureTrainingSteps.GetTrainingImage;
                        UserPromptCurrentState();
                        StartTrainingImageCapture();
                    }
                    else
                    {
                        // With NumPresentsToTrain 2, pass 1 moves the counter to 2 and the user is
                        // prompted again. Pass 2 moves it to 3, which is above 2, so color tag
                        // analysis follows.
                        mCurrentPresentSignatureStep++;
                        if (mCurrentPresentSignatureStep > mTrainingRequest.NumPresentsToTrain)
                        {
                            if (mTrainingRequest.NumPresentsToTrain > 0)
                            {
                                mCurrentState = SignatureTrainingSteps.AnalyzeColorTags;
                                UserPromptCurrentState();
                                AnalyzeColorTagsWrapped();
                            }
                            else if (mTrainingRequest.TrainAbsents)
                            {
                                mCurrentState = SignatureTrainingSteps.DatabaseUpdate;
                                UserPromptCurrentState();
                                UpdateDatabase();
                            }
                            else
                            {
                                mCurrentState = SignatureTrainingSteps.Complete;
                                UserPromptCurrentState();
                            }
                        }
                        else
                        {
                            UserPromptCurrentState();
                        }
                    }
                    break;
                case SignatureTrainingSteps.GetTrainingImage:
                    // Marks the image as taken, returns to GetPresentSignatures and re-enters, so
                    // the counter advance above happens now.
                    mTrainingImageIsAcquired = true;
                    mCurrentState = SignatureTrainingSteps.GetPresentSignatures;
                    AdvanceToNextState();
                    break;
                case SignatureTrainingSteps.AnalyzeColorTags:
                    mCurrentState = SignatureTrainingSteps.DatabaseUpdate;
                    UserPromptCurrentState();
                    UpdateDatabase();
                    break;
                case SignatureTrainingSteps.DatabaseUpdate:
                    mCurrentState = SignatureTrainingSteps.Complete;
                    UserPromptCurrentState();
                    break;
                case SignatureTrainingSteps.Complete:
                    // no-op
                    break;
            }
        }

        /// <summary>
        /// Attaches the image handler before requesting the lock, so it is in place when the image
        /// set arrives. Detection handling is detached until OnImageSetCompleted restores it. The
        /// lock helper is kept in mBoxLocker so a cancel can abort it, and its result goes to
        /// OnToolBoxSecureCallback.
        /// </summary>
        private void StartTrainingImageCapture()
        {
            mHal.StitchedImageProvider.ImageSetCompleted += OnImageSetCompleted;
            // no need to process tool detection events anymore
            mHal.ToolDetectEventProvider.ToolDetectionSummaryEvent -= OnToolDetectionSummaryEvent;
            mBoxLocker = new ToolBoxSecureHelper(mInfo, SystemModes.DrawerStateTraining, OnToolBoxSecureCallback, false, false);
            mHal.SetSystemModeManaged(mBoxLocker);
        }

        /// <summary>
        /// Returns the box to IdleInService once the image is saved; OnUnlockBoxResult continues
        /// the run on success.
        /// </summary>
        private void UnlockBoxAfterGettingImage()
        {
            mHal.SetSystemModeManaged(new ToolBoxOpenHelper(mInfo, SystemModes.IdleInService, OnUnlockBoxResult));
        }

        /// <summary>
        /// Runs the analysis through the exception handler. If the analysis throws, a warning
        /// overlay is launched with AdvanceToNextState as its callback, so the run can still reach
        /// the database update.
        /// </summary>
        private void AnalyzeColorTagsWrapped()
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.AnalyzeColorTags, mInfo, ColorTagAnalysis, () =>
            {
                
                new MessageOverlayVM(GUIStrings.ColorTagChangesNotAppliedWarning, mInfo, AdvanceToNextState).Launch();
            });
        }

        /// <summary>
        /// Compares the tag data gathered over the present passes with the drawer's tools and gets
        /// the proposed color tag changes. Any changes are logged and shown for confirmation, and
        /// the dialog's response continues the run. With no changes, the run goes straight to the
        /// database update. The display cache is built while the connection is open and used by the
        /// dialog afterwards.
        /// </summary>
        private void ColorTagAnalysis()
        {
            List<ColorTagChangeInfo> confirmations;
            ToolDisplayCache displayCache;
            using (var db = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                db.Open();
                confirmations = ColorTagTrainingAnalyzer.AnalyzeColorTagsForChanges(
                                mTrainingRequest.DrawerNumber,
                                mInfo.Device.InventoryLocationId,
                                mTagDetectionData,
                                mTrainingRequest.RequestedSignatures, db,
                                mInfo.UserDefinedFieldCache);
                displayCache = new ToolDisplayCache(db, mInfo.UserDefinedFieldCache);
            }
            if (confirmations.Count > 0)
            {
                Log.Write(string.Join("\n", confirmations.Select(tc => tc.LogInfo())));
                new ColorTagTrainingConfirmVM(
                    mTrainingRequest.DrawerNumber,
                    confirmations,
                    displayCache,
                    mInfo,
                    OnUserTagChangesConfirmResponse
                    ).Launch();
            }
            else
            {
                Log.Write("No color tag changes detected");
                AdvanceToNextState();
            }
        }

        /// <summary>
        /// Applies the confirmed tag changes in one transaction, where each change finds its pocket
        /// by camera region id and then the tool in that pocket. Accepting a change to the existing
        /// tool only sets its color tag. Accepting a new tool moves the tool carrying the new tag
        /// into this pocket, issues the old tool if it isn't issued, and calls SwapStatus with
        /// Removed and then InService. Any failed lookup throws before Complete, so nothing is
        /// committed.
        /// </summary>
        private void CommitColorTagChangesToDb(List<ColorTagChangeInfo> changes)
        {
            Log.Write(string.Join("\n", changes.Select(tc => tc.LogInfo())));
            // The updater is declared outside the scope so its events can be fired after the
            // transaction completes.
            ToolChangeLocalUpdater updater;
            DateTime now;
            using (var ts = new TransactionScope())
            {
                using (var db = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    //wrap is a trans
                    db.Open();
                    PocketSignaturesDb pocketDal = new PocketSignaturesDb(db, mInfo.DeviceLocation.Id);
                    ToolsDb toolDal = new ToolsDb(db);
                    WcfToolGetter wtGetter = new WcfToolGetter(db);
                    ToolDisplayGetter tdGetter = new ToolDisplayGetter(db, mInfo.UserDefinedFieldCache);
                    List<ToolDisplay> toolsTouched = new List<ToolDisplay>();
                    now = DateTime.UtcNow;
                    var cachedSignatures = pocketDal.GetListForDrawer(mTrainingRequest.DrawerNumber).Select(ps => new PocketSignatureFull(ps, false));
                    foreach (var change in changes)
                    {
                        // Finds the pocket whose signature contains the changed camera region,
                        // using the first match.
                        PocketSignatureFull found = cachedSignatures.FirstOrDefault(cfs => cfs.Signature.Regions.Any(reg => reg.CameraRegionID == change.CameraRegionId));
                        if (found == null)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.NotFound
                                                                            , ConditionLocations.OnUserTagChangesConfirmResponse
                                                                            , $"pocket signature for CameraRegionId {change.CameraRegionId}"));
                        }
                        WcfTool toolData = wtGetter.GetByPocketId(found.DataSignature.PocketID);
                        if (toolData == null)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.NotFound
                                                                            , ConditionLocations.OnUserTagChangesConfirmResponse
                                                                            , $"existing tool for pocket id {found.DataSignature.PocketID}"));
                        }
                        ToolDisplay toolDisplay = tdGetter.GetByToolIdAndLocationId(toolData.ID, toolData.DeviceLocationID, missingToolIsNotAnException: false);
                        if(change.UserSelectedOption == ColorTagChangeUserOptions.AcceptChangeToExistingTool)
                        {
                            toolDisplay.ToolInfo.ColorTag = change.TagIs;
                            toolsTouched.Add(toolDisplay);
                        }
                        else if (change.UserSelectedOption == ColorTagChangeUserOptions.AcceptChangeNewTool)
                        {
                            if (change.TagIs.HasValue)
                            {
                                int? newToolId = toolDal.GetToolIdFromColorTag(change.TagIs.Value);
                                if (!newToolId.HasValue)
                                {
                                    throw new ToolControlException(new ConditionInfo(ConditionCodes.NotFound
                                                                                    , ConditionLocations.OnUserTagChangesConfirmResponse
                                                                                    , $"existing tool for color tag {change.TagIs.Value:X}"));
                                }
                                ToolDisplay newToolDisplay = tdGetter.GetByToolIdAndLocationId(newToolId.Value, mInfo.Device.InventoryLocationId, missingToolIsNotAnException: false);
                                // The tool carrying the new tag takes over the existing tool's
                                // pocket, and the existing tool is given pocket id -1.
                                newToolDisplay.NewPocketId = toolDisplay.PocketInfo.ID;
                                toolDisplay.NewPocketId = -1;
                                if (!toolDisplay.IsIssued)
                                {
                                    toolDisplay.IssueOne(mInfo.CurrentEmployee, mInfo.EventInfo, true);
                                }
                                
                                //shunt between removed and inservice, bypassing OutForRepair
                                toolDisplay.SwapStatus(newToolDisplay, ToolStatuses.Removed);
                                toolDisplay.SwapStatus(newToolDisplay, ToolStatuses.InService);

                                toolsTouched.Add(toolDisplay); // previous location
                                toolsTouched.Add(newToolDisplay); // new location
                            }
                            else
                            {
                                throw new ToolControlException(new ConditionInfo(ConditionCodes.MissingValue
                                                                                    , ConditionLocations.OnUserTagChangesConfirmResponse
                                                                                    , "acceptChangeNewTool with no tag value"));
                            }
                        }
                    }
                    // do not need to publish for this case
                    // update is only changing position within the drawer, not changing drawers
                    var wcfUpdates = toolsTouched.Select(td => td.WcfUpdate(now, mInfo.CurrentEmployee)).ToList();
                    var logInfo = new LogInfo(db, mInfo.CurrentEmployee.Id, DateTime.UtcNow);
                    updater = new ToolChangeLocalUpdater(wcfUpdates, mInfo.EventInfo, mInfo.UserDefinedFieldCache);
                    updater.Execute(logInfo);
                }
                ts.Complete();
            }
            // Fired only after the scope completes, so the events describe committed changes.
            updater.FireEventsPostScope(mInfo.EventManager);
        }

    }
}
