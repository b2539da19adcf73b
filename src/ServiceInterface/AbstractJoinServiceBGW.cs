/*
 * Runs a device's join to a remote service on a BackgroundWorker thread and reports each stage as
 * grouped progress messages. JoinService drives the sequence: open the WCF channel, send the join
 * request, open a streaming proxy on the port the service returns, check the software version,
 * fetch the license, ask the user what to do with any backup, then restore or merge data, fetch
 * the device key and store the connection details. Dialog callbacks run separately and hand their
 * choices back through a ManualResetEvent and the mIsRestore and mDeactivateBackup fields.
 * JoinServiceInfo carries the credentials and endpoint, built either from user input or from
 * resume-join values saved in device parameters.
 */
using Common;
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Transactions;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.FileManagement;
using ToolControlGUI;
using ToolControlGUI.Licensing;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Shared.FileManagement;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface
{
    //Background worker to execute the join service from device operation.
    [DesignerCategory("Code")]
    public abstract class AbstractJoinServiceBGW : BackgroundWorker
    {
        /// <summary>
        /// The numeric values are passed to ReportProgress as the percentProgress argument, so
        /// progress handlers read the group from ProgressPercentage and the text from UserState.
        /// </summary>
        public enum ReportProgressGroupingIds
        {
            Connecting = 1,
            Synchronizing = 2,
            StopMessages = 3
        }

        /// <summary>
        /// Sent to the service in JoinServiceStart and compared by exact string equality with the
        /// version the service reports back.
        /// </summary>
        private const string CurrentSoftwareVersion = "9.6.6.0508";

        //Each implementation of this class should handle the exceptions from
        //  running JoinService. It is generally good practice not to catch
        //  exceptions outside the method in which they arose, but this is required
        //  to be able to handle exceptions in the BackgroundWorker thread.
        protected IDeviceInfo mInfo;
        /// <summary>
        /// Endpoint and credentials for this join; also written to the database so a join can
        /// resume after a restart or update.
        /// </summary>
        protected JoinServiceInfo mJoinInfo;
        /// <summary>
        /// The service's answer to JoinServiceStart; later steps read the streaming port, backup
        /// availability, joining location and joining serial number from it.
        /// </summary>
        protected WcfDeviceJoinServiceInfo mServiceJoinResponseInfo;
        /// <summary>
        /// Starts as the serial passed in, but after a merge it is replaced by the joining serial
        /// number from the service when that is not null.
        /// </summary>
        protected string mDeviceSerialNumber;
        /// <summary>
        /// Created in the constructor and released in Dispose; JoinService asks it for the service
        /// interface.
        /// </summary>
        private DeviceServiceConnectionManager mConnectionManager;
        /// <summary>
        /// When true, JoinService stops after the version check, saves credentials and fails with
        /// JoinServiceRequiresRestart instead of continuing.
        /// </summary>
        private readonly bool mRestartRequired;
        /// <summary>
        /// Null until JoinService creates it from the join response, so the license, update, key
        /// and file steps may only run after that point.
        /// </summary>
        private IFileStreamService mStreamService;
        /// <summary>
        /// Used as a timed wait inside the channel-open polling loop.
        /// </summary>
        private readonly AutoResetEvent callbackWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set to true only when the user answers Yes to the backup prompt; read through IsRestore.
        /// </summary>
        private bool mIsRestore;
        /// <summary>
        /// Set by the scrap prompt and passed to the merge so the service side can deactivate the
        /// previous backup.
        /// </summary>
        private bool mDeactivateBackup = false;

        /// <summary>
        /// Enables progress and cancellation so Report and CancellationPending work, and builds the
        /// connection manager up front from the join endpoint.
        /// </summary>
        protected AbstractJoinServiceBGW(IDeviceInfo info, string deviceSerialNumber, JoinServiceInfo joinInfo, bool restartRequired)
        {
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            mJoinInfo = joinInfo;
            mDeviceSerialNumber = deviceSerialNumber;
            mInfo = info;
            mRestartRequired = restartRequired;
            mConnectionManager = new DeviceServiceConnectionManager(mDeviceSerialNumber, mJoinInfo.ServiceURL,
                                                                     mJoinInfo.ServicePort, mJoinInfo.UseHttps, mInfo,false);
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // TryServiceOp runs JoinService and turns its outcome into a condition result instead
            // of letting it escape, so the checks below decide how the worker ends.
            var result = ServiceOperationWrapper.TryServiceOp(mInfo, ConditionLocations.AbstractJoinServiceBgw, JoinService);
            if (result.Condition == ConditionCodes.OperationCancelled)
            {
                // Setting e.Cancel makes RunWorkerCompleted see Cancelled rather than an Error.
                e.Cancel = true;
                return;
            }
            // Any other non-None condition goes to the overridable handler; the default throws,
            // which BackgroundWorker delivers to RunWorkerCompleted as Error.
            if (result.Condition != ConditionCodes.None)
                DoWorkErrorHandler(result);
        }

        /// <summary>The join's connection manager goes with the worker (its subscriptions would outlive it).</summary>
        protected override void Dispose(bool disposing)
        {
            // Only on an explicit Dispose; a finalizer call must not touch another managed object.
            if (disposing)
                mConnectionManager.Dispose();
            base.Dispose(disposing);
        }

        protected virtual void DoWorkErrorHandler(ConditionInfo result)
        {
            // Throwing on the worker thread is how a failure reaches RunWorkerCompleted;
            // subclasses may override to handle it differently.
            throw new ToolControlException(result);
        }

        /// <summary>
        /// Virtual so a subclass can force restore mode; by default it reflects the user's Yes
        /// answer, which is only known after the prompt, so it reads false in the first Connecting
        /// message.
        /// </summary>
        protected virtual bool IsRestore
        {
            get { return mIsRestore; }
        }

        private void JoinService()
        {
            if (IsRestore)
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.Connecting + ": " + GUIStrings.Restore);
            else
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.Connecting);
            // The channel must be fully open before JoinServiceInitiate calls through it.
            IDeviceService serviceInterface = mConnectionManager.GetServiceInterface();
            ConnectToServiceAsync(serviceInterface as IChannel);
            mServiceJoinResponseInfo = JoinServiceInitiate(serviceInterface);
            Log.Write(mServiceJoinResponseInfo.LogInfo());
            // The streaming port comes from the join response, so the proxy can only be built
            // after JoinServiceInitiate returns.
            mStreamService = ServiceConnector.MakeStreamProxyConnection(mJoinInfo.ServiceURL,
                mServiceJoinResponseInfo.ConnectionInfo.StreamingPort, mJoinInfo.ServicePort, mJoinInfo.UseHttps);
            // A version mismatch has already saved credentials and started the update download and
            // prompt before this throws IncompatibleSoftware.
            bool connectionSuccess = HandleSoftwareCompatibility(mServiceJoinResponseInfo);
            if (!connectionSuccess)
                throw new ToolControlException(new ConditionInfo(ConditionCodes.IncompatibleSoftware, ConditionLocations.DeviceJoinServiceBgw));
            if (mRestartRequired)
            {
                // The restart path saves credentials first so the join can resume, then this throw
                // ends the current attempt.
                RestartToLeaveOldService();
                throw new ToolControlException(new ConditionInfo(ConditionCodes.JoinServiceRequiresRestart, ConditionLocations.DeviceJoinServiceBgw));
            }
            bool getLicenseSuccess = DownloadLicenseFile();
            if (!getLicenseSuccess)
                throw new ToolControlException(new ConditionInfo(ConditionCodes.LicenseDownloadUnsuccessful, ConditionLocations.DeviceJoinServiceBgw));
            bool cancelled = false;
            // The backup dialogs answer asynchronously; this event blocks the worker thread until
            // one of their callbacks decides the outcome, and the lambda records a cancel in the
            // captured flag.
            ManualResetEvent proceedEvent = new ManualResetEvent(false);
            ProcessServiceResponse(() => { cancelled = true; }, proceedEvent);
            // Every dialog path, including Cancel and the final leave-active answer, ends with
            // Set, so this wait always returns once the user finishes the prompts.
            proceedEvent.WaitOne();
            if (cancelled)
                throw new ToolControlException(new ConditionInfo(ConditionCodes.OperationCancelled, ConditionLocations.AbstractJoinServiceBgw));
            // The device key is deleted once the join goes on (a cancel keeps it), before the
            // restore or merge, and downloaded again only after it, so a failure in between
            // leaves the device with no key.
            DeviceKeyGetter.Delete();
            if (IsRestore)
            {
                Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Synchronization + ": " + GUIStrings.Restore);
                // Restore path: files and database come from the service backup, with no local
                // merge and no backup request rows added.
                DownloadFromServiceBackup();
                // A null message closes out the Synchronizing group after its last step.
                Report(ReportProgressGroupingIds.Synchronizing, null);
            }
            else
            {
                Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Synchronization); 
                // Merge path: local data is merged with the service, then pending-update and
                // file-transfer rows are queued so the device's current data is sent up as a
                // backup.
                SyncDeviceDataWithService(serviceInterface);
                AddPendingUpdateForBackups();
                AddFileTransferRequestsForBackups();
                Report(ReportProgressGroupingIds.Synchronizing, null);
            }
            // Runs after either path, using the streaming proxy, followed by saving the connection
            // details, so the stored state only records a join that reached the end.
            DeviceKeyGetter.DownloadFromService(mStreamService);
            StoreServiceInfoAfterConnect();
        }

        private void ProcessServiceResponse(Action cancelCallback, ManualResetEvent proceedEvent)
        {
            // The choice is offered only when the service reports a backup and the device's
            // location type supports the merge option; otherwise the join continues straight away.
            if (mServiceJoinResponseInfo.BackupIsAvailable && (mInfo.DeviceLocation.LocationType.SupportsServiceJoinMergeOption()))
            {   //live and service both have data. Device has a choice:
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.DeviceBackupAvailable);
                var selectorList =
                    new ScreenObjectSelectorDisplay[]
                        {
                            new ScreenObjectSelectorDisplay(GUIStrings.Yes, () => OnBackupRestoreResponse(true, cancelCallback, proceedEvent), mInfo.ErrorHandlerFactory),
                            new ScreenObjectSelectorDisplay(GUIStrings.No, () => OnBackupRestoreResponse(false, cancelCallback, proceedEvent), mInfo.ErrorHandlerFactory),
                            new ScreenObjectSelectorDisplay(GUIStrings.Cancel, () => 
                                                                                    {
                                                                                        // The null check guards the callback here; the
                                                                                        // leave-active handler calls it without one.
                                                                                        if (cancelCallback != null)
                                                                                            cancelCallback();
                                                                                        // Setting the event after the cancel flag lets
                                                                                        // JoinService see cancelled as true when WaitOne
                                                                                        // returns.
                                                                                        proceedEvent.Set();
                                                                                    }, mInfo.ErrorHandlerFactory)
                        }.ToList();
                var overlayVM = new DialogMultiButtonVM(mInfo, GUIStrings.ServiceJoinBackupAvailablePrompt, selectorList);
                overlayVM.Launch();
            }
            else
            {
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.ServiceJoinAccepted);
                proceedEvent.Set();
            }
        }
        /// <summary>
        /// Yes selects restore and releases the worker; No leads to a second prompt about scrapping
        /// the previous tools.
        /// </summary>
        private void OnBackupRestoreResponse(bool response, Action cancelCallback, ManualResetEvent proceedEvent)
        {
            if (response)
            {
                // Written before Set so IsRestore is already true when JoinService resumes.
                mIsRestore = true;
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.ServiceJoinAccepted + "\n" + GUIStrings.UserSelected + ": " + GUIStrings.Restore + " " + GUIStrings.Backup);
                proceedEvent.Set();
            }
            else
            {
                var overlayVM = new DialogOverlayVM(GUIStrings.ServiceJoinBackupScrapPrompt, mInfo, r => OnBackupScrapResponse(r, cancelCallback, proceedEvent));
                overlayVM.Launch();
            }
        }
        /// <summary>
        /// Yes marks the backup for deactivation and continues; No clears that flag and asks
        /// whether to leave the backup active.
        /// </summary>
        private void OnBackupScrapResponse(bool response, Action cancelCallback, ManualResetEvent proceedEvent)
        {
            if (response == true)
            {
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.ServiceJoinAccepted + ": " + GUIStrings.DeviceBackupAvailable + "\n" + GUIStrings.UserSelected + ": " + GUIStrings.No + " " + GUIStrings.Restore + ", " + GUIStrings.ScrapPreviousTools);
                mDeactivateBackup = true;
                proceedEvent.Set();
            }
            else
            {
                // Explicitly false so a merge keeps the previous backup.
                mDeactivateBackup = false;
                var overlayVM = new DialogOverlayVM(GUIStrings.ServiceJoinBackupLeaveActivePrompt, mInfo, r => OnBackupLeaveActiveResponse(r, cancelCallback, proceedEvent));
                overlayVM.Launch();
            }
        }

        /// <summary>
        /// Last prompt in the chain: Yes continues with a merge that keeps the backup, No cancels
        /// the join; both paths release the worker afterwards.
        /// </summary>
        private void OnBackupLeaveActiveResponse(bool response, Action cancelCallback, ManualResetEvent proceedEvent)
        {
            if (response == true)
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.ServiceJoinAccepted + ": " + GUIStrings.DeviceBackupAvailable + "\n" + GUIStrings.UserSelected +
                                                                                    ": " + GUIStrings.No + " " + GUIStrings.Restore + ", " + GUIStrings.PreservePreviousTools);
            else
            {
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.ServiceJoinAccepted + ": " + GUIStrings.DeviceBackupAvailable + "\n" + GUIStrings.UserSelected +
                                                                                    ": " + GUIStrings.No + " " + GUIStrings.Restore + ", " + GUIStrings.Cancel);
                // Sets the captured cancelled flag so JoinService throws OperationCancelled once
                // the event is set.
                cancelCallback();
            }
            proceedEvent.Set();
        }
        private void ConnectToServiceAsync(IChannel serviceChannel)
        {
            Report(ReportProgressGroupingIds.Connecting, GUIStrings.Connecting);
            // Opens the channel without a callback and polls, so the worker can notice a cancel
            // request while the open is still in progress.
            IAsyncResult result = serviceChannel.BeginOpen(null, null);
            while (!result.IsCompleted)
            {
                if (CancellationPending)
                {
                    Log.Write(Log.Type.Warning, "User cancelled join service process");
                    throw new OperationCanceledException("User cancelled operation");
                }
                // Waits at most one second per pass before checking completion and cancellation
                // again, so a cancel is noticed within about a second.
                callbackWaitHandle.WaitOne(1000);
            }
            // EndOpen completes the operation and rethrows any error that occurred while opening.
            serviceChannel.EndOpen(result);
        }

        private WcfDeviceJoinServiceInfo JoinServiceInitiate(IDeviceService serviceInterface)
        {
            Report(ReportProgressGroupingIds.Connecting, GUIStrings.JoinRequest);
            // CredentialType 0 sends the badge and a null hash; any other value sends the user
            // name and hashed login.
            return serviceInterface.JoinServiceStart(mDeviceSerialNumber, CurrentSoftwareVersion, mJoinInfo.CredentialType,
                mJoinInfo.CredentialType == 0 ? mJoinInfo.BadgeCredential : mJoinInfo.UserNameCredential,
                mJoinInfo.CredentialType == 0 ? null : mJoinInfo.HashedUserLogin);
        }

        //Return true if ok to proceed with join
        private bool HandleSoftwareCompatibility(WcfDeviceJoinServiceInfo serviceJoinResponse)
        {
            var serviceSoftwareVersion = serviceJoinResponse.ConnectionInfo.SoftwareVersion;
            if (serviceSoftwareVersion == CurrentSoftwareVersion)
            {
                Log.Write("Software version " + CurrentSoftwareVersion + " matches service");
                return true;
            }
            else
            {
                Log.Write("Service software version " + serviceSoftwareVersion + " does not match device version " + CurrentSoftwareVersion);
                // Credentials are saved before the update download so the join can resume with the
                // same settings after the update and restart.
                StoreCredentialsForRestart();
                // Downloads the update and shows the confirm prompt, but the method returns false
                // whatever the user answers.
                DownloadSoftwareUpdate(serviceJoinResponse.ConnectionInfo.SoftwareVersion);
                return false;
            }
        }

        private void RestartToLeaveOldService()
        {
            Log.Write("Initiating required restart");
            StoreCredentialsForRestart();
            // The restart starts only when the user acknowledges this message, through
            // OnRequiredRestartAcknowledged.
            new MessageOverlayVM(GUIStrings.RestartRequiredAutoResume, mInfo, OnRequiredRestartAcknowledged).Launch();
        }

        private void OnRequiredRestartAcknowledged()
        {
            Log.Write("User input");
            // Publishing this event is the only restart request made here.
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Publish(new object());
        }

        protected virtual void StoreCredentialsForRestart()
        {
            Log.Write("Saving join info to database to resume after software update or required restart");
            // The connection is opened inside the scope so it enlists in the transaction; if the
            // store throws before Complete, the write is rolled back when the scope is disposed.
            using (TransactionScope ts = new TransactionScope())
            {
                using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    DeviceServiceResumeJoin.StoreCredentialsForRestart(mJoinInfo, conn);
                    ts.Complete();
                }
            }
            Log.Write("DONE Saving join info to database to resume after software update or required restart");
        }

        protected virtual void StoreServiceInfoAfterConnect()
        {
            Log.Write("Saving connection info to database");
            // Same transactional pattern as the restart store, but it saves the details for a
            // completed connection instead of resume data.
            using (TransactionScope ts = new TransactionScope())
            {
                using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    DeviceServiceResumeJoin.StoreCredentialsForConnect(mJoinInfo, conn);
                    ts.Complete();
                }
            }
            Log.Write("DONE Saving connection info to database");
        }

        protected virtual void AddPendingUpdateForBackups()
        {           
            Log.Write("Adding PendingUpdate for backups");
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Backup + ": " + GUIStrings.Parameters);
            // No TransactionScope here, so the parameter update and the pending-update row are
            // written as separate steps.
            using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();                
                // Tags the device parameters for a pending update before the join-files request
                // row is added for the joining location.
                new DeviceParametersDb(conn).AddPendingUpdate();
                // The timestamp is taken in UTC, and the location comes from the join response.
                WcfPendingUpdate update = new WcfPendingUpdate
                {
                    TimeUpdated = DateTime.UtcNow,
                    LocationId = mServiceJoinResponseInfo.JoiningLocationId,
                    UpdateType = PendingUpdateTypes.JoinFilesRequest,
                };
                new PendingUpdateDb(conn).UpdateForDevice(update);
            }
            Log.Write("DONE");
        }

        protected virtual void AddFileTransferRequestsForBackups()
        {
            Log.Write("START");
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Backup + ": " + GUIStrings.Files);
            using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();                
                // Queues one upload request per backed-up file type for the joining serial number;
                // the files are not sent here.
                FileTransferRequestDb fileXfrReqDb = new FileTransferRequestDb(conn);
                (((FileTypes[])Enum.GetValues(typeof(FileTypes))).Where(t => t.IsBackedUpFromDevice(mInfo.DeviceParameters.HardwareConfig)).ToList()).
                    ForEach(t =>
                            {
                                if (t.IsDrawerIndexed())
                                {
                                    // Drawer-indexed types get one request per drawer, indexes 1
                                    // through 14; other types get a single request with index 0.
                                    // For example, 2 drawer-indexed and 3 plain types give 2×14 +
                                    // 3 = 31 requests.
                                    for (int index = 1; index <= 14; index++)
                                        fileXfrReqDb.Add(new WcfFileTransferRequest
                                                         {
                                                             Type = t,
                                                             SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                             TypeIndex = index
                                                         });
                                }
                                else
                                {
                                    fileXfrReqDb.Add(new WcfFileTransferRequest
                                                     {
                                                         Type = t,
                                                         SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                         TypeIndex = 0
                                                     });
                                }
                            });
            }
            Log.Write("DONE");
        }

        private void DownloadSoftwareUpdate(string newSoftwareVersion)
        {
            Report(ReportProgressGroupingIds.StopMessages, GUIStrings.Downloading + ": " + GUIStrings.SoftwareUpdate + " (" + newSoftwareVersion + ")");
            Log.Write("Downloading software update " + newSoftwareVersion);
            // The update file type depends on the GUI type, and the download goes through the
            // streaming proxy created after the join request.
            new UpdateFileGetter(mInfo.GuiType.GetUpdateFileType(), mStreamService).Execute();
            // The prompt shows the current and the new version side by side.
            var overlayVM = new DialogOverlayVM(string.Format(GUIStrings.VerifySoftwareUpdate, CurrentSoftwareVersion, newSoftwareVersion), mInfo,
                                                  response => OnSoftwareUpdateResponse(response, newSoftwareVersion));
            overlayVM.Launch();
        }

        private void OnSoftwareUpdateResponse(bool response, string updateVersion)
        {
            if (response == true)
            {
                Log.Write("Update accepted");
                // Accepting requests a full shutdown tagged with the new version; declining lets
                // JoinService fail with IncompatibleSoftware.
                mInfo.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.ShutdownComplete,
                                                                                                    "Join Service", updateVersion, false));
            }
            else
                Log.Write("Update NOT accepted, will let process continue to failure");
        }

        private bool DownloadLicenseFile()
        {
            Report(ReportProgressGroupingIds.Connecting, GUIStrings.License + ": " + GUIStrings.Downloading);
            try
            {
                // A null license counts as failure, and JoinService turns it into
                // LicenseDownloadUnsuccessful.
                return (new LicenseGetter(mStreamService, mInfo.GuiType).ForceGetFromService() != null);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Write(ex);
                // An authorization failure gets its own condition code instead of the general
                // license failure.
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceJoinUnauthorized, ConditionLocations.DeviceJoinServiceBgw));
            }
            catch (Exception ex)
            {
                // Any other exception is logged and treated as a failed download, so the method
                // returns false.
                Log.Write(ex);
            }
            return false;
        }

        private void DownloadFromServiceBackup()
        {
            // Files are restored before the database, and each file is fetched immediately rather
            // than queued.
            DownloadFilesFromBackup(mStreamService);
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Restore + ": " + GUIStrings.Database);
            // The whole database restore runs in one transaction; Complete is called after the
            // connection is disposed, so a failure during the sync rolls it back.
            using (TransactionScope ts = new TransactionScope())
            {
                using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    //download info from service
                    JoinServiceOperations.SyncDatabaseWithServiceBackupMode(conn, mServiceJoinResponseInfo, mDeviceSerialNumber, mStreamService, mInfo, Report);
                }
                ts.Complete();
            }
        }

        protected virtual void DownloadFilesFromBackup(IFileStreamService streamInterface)
        {
            // Uses the same type selection and index layout as the backup-request queueing, but
            // each request is marked DownloadFromService and transferred at once.
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Restore + ": " + GUIStrings.Files);
            (((FileTypes[])Enum.GetValues(typeof(FileTypes))).Where(t => t.IsBackedUpFromDevice(mInfo.DeviceParameters.HardwareConfig)).ToList()).
                    ForEach(t =>
                            {
                                if (t.IsDrawerIndexed())
                                {
                                    for (int index = 1; index <= 14; index++)
                                        DownloadFileFromBackup(streamInterface, new WcfFileTransferRequest
                                                         {
                                                             Type = t,
                                                             SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                             TypeIndex = index,
                                                             DownloadFromService = true
                                                         });
                                }
                                else
                                {
                                    DownloadFileFromBackup(streamInterface, new WcfFileTransferRequest
                                                                              {
                                                                                  Type = t,
                                                                                  SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                                                  TypeIndex = 0,
                                                                                  DownloadFromService = true
                                                                              });
                                }
                            });
        }

        /// <summary>
        /// A file that the service does not have is logged as a warning and skipped; any other
        /// transfer error is rethrown unchanged to stop the restore.
        /// </summary>
        private void DownloadFileFromBackup(IFileStreamService streamInterface, WcfFileTransferRequest fileInfo)
        {
            try
            {
                DeviceFileTransferrer.PerformFileTransferRequest(fileInfo, streamInterface);
            }
            catch (ToolControlException ex)
            {
                if (ex.Condition.Condition == ConditionCodes.FileDoesNotExist)
                    Log.Write(Log.Type.Warning, string.Format("{0} ({1}): File does not exist at service", fileInfo.Type, fileInfo.TypeIndex));
                else
                    throw;
            }
        }

        protected virtual void SyncDeviceDataWithService(IDeviceService serviceInterface)
        {
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Preparing);
            using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                // Merges without a TransactionScope, passing the deactivate-backup choice from the
                // dialogs and Report for progress.
                JoinServiceOperations.SyncDatabaseWithServiceMergeMode(conn, mServiceJoinResponseInfo, mDeviceSerialNumber, 
                                               serviceInterface, mStreamService, mInfo, mDeactivateBackup, Report);
            }
            // The service may assign the device a different serial number; later steps use it, and
            // the ?? keeps the current one when the service sends none.
            mDeviceSerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber ?? mDeviceSerialNumber;
        }

        protected void Report(ReportProgressGroupingIds group, string message)
        {
            // The group's numeric value becomes the progress percentage and the message becomes
            // UserState.
            ReportProgress((int)group, message);
            // Each report pauses the worker thread for 100 ms, which adds up across the many
            // reports of a join.
            System.Threading.Thread.Sleep(100); // give time to see the progress
        }
    }

    //Facilitates passing and storing join info, specifically if the join is expected to resume after an update/restart.
    //  The ctor is for determining if there is resume-join data in the database.
    public class JoinServiceInfo
    {
        /// <summary>
        /// 0 means badge credential and 1 means user name plus hashed login; JoinServiceStart and
        /// LogInfo treat any non-zero value like 1.
        /// </summary>
        public int CredentialType { get; set; }
        public string BadgeCredential { get; set; }
        public string UserNameCredential { get; set; }
        public string HashedUserLogin { get; set; }
        public string ServiceURL { get; set; }
        public int ServicePort { get; set; }
        public bool UseHttps { get; set; }
        public bool IsResumedAfterUpdate { get; set; }

        public JoinServiceInfo(WcfDeviceParameters deviceParameters)
        {
            // Calling .Value on the nullable stored type throws InvalidOperationException when no
            // resume type was saved.
            CredentialType = deviceParameters.ResumeJoinServiceCredentialType.Value;
            // A stored type other than 0 or 1 leaves all three credential properties null.
            if (CredentialType == 0)
                BadgeCredential = deviceParameters.ResumeJoinServiceToken;
            else if (CredentialType == 1)
            {
                UserNameCredential = deviceParameters.ResumeJoinServiceToken;
                HashedUserLogin = deviceParameters.ResumeJoinServiceToken2;
            }
            ServiceURL = deviceParameters.ServiceUrl;
            ServicePort = deviceParameters.ServicePort;
            UseHttps = deviceParameters.ServiceUseHttps;
            // Marks this info as coming from saved resume data rather than fresh user input.
            IsResumedAfterUpdate = true;
        }

        /// <summary>
        /// Badge credentials: the type is fixed at 0 and the user-name fields stay null.
        /// </summary>
        public JoinServiceInfo(string url, int port, bool useHttps, string badgeNumber)
        {
            CredentialType = 0;
            BadgeCredential = badgeNumber;
            ServiceURL = url;
            ServicePort = port;
            UseHttps = useHttps;
            IsResumedAfterUpdate = false;
        }

        /// <summary>
        /// User-name credentials: the type is fixed at 1 and the badge field stays null.
        /// </summary>
        public JoinServiceInfo(string url, int port, bool useHttps, string userName, string hashedPw)
        {
            CredentialType = 1;
            UserNameCredential = userName;
            HashedUserLogin = hashedPw;
            ServiceURL = url;
            ServicePort = port;
            UseHttps = useHttps;
            IsResumedAfterUpdate = false;
        }

        /// <summary>
        /// Builds a single-line summary for the log in which the badge and hashed login appear only
        /// as null or not null, while the user name, URL, port and flags appear in full.
        /// </summary>
        public string LogInfo()
        {
            var sb = new System.Text.StringBuilder();
            bool badgeCredential = (CredentialType == 0);
            sb.Append("CredentialType: " + (badgeCredential ? "Badge" : "Username/password") + "; ");
            if (badgeCredential)
                sb.Append("BadgeCredential is " + (BadgeCredential == null ? "null" : "not null") + "; ");
            else
            {
                sb.Append("UserNameCredential: " + UserNameCredential + "; ");
                sb.Append("HashedUserLogin is " + (HashedUserLogin == null ? "null" : "not null") + "; ");
            }
            sb.Append("ServiceURL: " + ServiceURL + "; ");
            sb.Append(nameof(ServicePort) + ": " + ServicePort + "; ");
            sb.Append(nameof(UseHttps) + ": " + UseHttps + "; ");
            sb.Append(nameof(IsResumedAfterUpdate) + ": " + IsResumedAfterUpdate + "; ");
            return sb.ToString();
        }
    }
}
