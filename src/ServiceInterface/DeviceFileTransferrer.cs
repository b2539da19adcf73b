/*
 * Moves files between the device and the service's file stream proxy, choosing the work by the
 * request's direction and file type. PerformFileTransferRequest validates the request and hands it
 * to a download switch or an upload switch. Each handled type either pulls a stream into a local
 * file or pushes a local file, raw or zipped, through SendToStreamService. Types that are listed
 * but not handled in a direction throw NotSupportedException, and unlisted ones throw
 * NotImplementedException. Every handled path returns null, and some upload cases rewrite the
 * request's type and file name or delete the local file after sending.
 */
using ToolControlGUI.ServiceInterface;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using System;
using System.IO;
using System.ServiceModel;
using Common;
using Microsoft.Practices.Composite.Events;


namespace ToolControlDevice.ServiceInterface
{
    public static class DeviceFileTransferrer
    {
        /// <summary>
        /// The return type lets a case hand back work that needs an event aggregator, but each case
        /// here returns null. localFileServerPath is read only by the SqlMergeExcelFile and
        /// ConfigurationPolicyFile uploads.
        /// </summary>
        public static Action<IEventAggregator> PerformFileTransferRequest(WcfFileTransferRequest request, 
                                                    IFileStreamService proxy, string localFileServerPath = null)
        {
            // Validation runs before dispatch, so it happens before any file or proxy access in
            // either direction.
            request.Validate();

            return request.DownloadFromService ? DownloadFromService(request, proxy) 
                                               : SendToService(request, proxy, localFileServerPath);
        }

        /// <summary>
        /// Picks the local destination for each downloadable type and pulls the file there,
        /// replacing any existing file.
        /// </summary>
        private static Action<IEventAggregator> DownloadFromService(WcfFileTransferRequest request, IFileStreamService proxy)
        {
           switch (request.Type)
            {
                case FileTypes.AccessDatabaseBackup:
                {
                    // This type skips FileTypesLocator and uses a fixed relative path, resolved
                    // against the process's current directory; its containing folder is "..".
                    string tempZipLocation = @"..\tempzip";
                    PullFromService(request, proxy, tempZipLocation);
                    return null;
                    }
                case FileTypes.JettyLogFile:
                case FileTypes.ServiceDeviceLog:
                case FileTypes.JettyConfigFile:
                case FileTypes.ToolControlServiceConfigFile:
                case FileTypes.ToolControlServicePersistentStateFile:
                case FileTypes.ToolControlServiceBinaryFile:
                case FileTypes.ToolControlServiceBinaryFileForUpdate:
                case FileTypes.ToolControlServiceWebServerLogFile:
                case FileTypes.ToolControlServiceClientLoadFile:
                case FileTypes.ToolControlServicePollingLogFile:
                case FileTypes.ToolControlServiceMaintenanceLogFile:
                case FileTypes.ToolControlServiceAdvanceSwitchLogFile:
                case FileTypes.ToolControlServiceSocketServerLogFile:
                case FileTypes.ToolControlServiceHttpsClientLogFile:
                case FileTypes.ToolControlServiceLogFile:
                case FileTypes.ToolControlServiceOpcClientLogFile:
                case FileTypes.ServiceInformationLogFile:
                case FileTypes.ToolControlServiceHttpsServerLogFile:
                case FileTypes.ToolControlServicePowerSourceLogFile:
                case FileTypes.ToolControlServiceCathodeFile:
                case FileTypes.DeviceKey:
                case FileTypes.ExportData:
                case FileTypes.DrawerFoam:
                case FileTypes.ftFoam:
                case FileTypes.ftFoamOriginal:
                case FileTypes.AlignedFoamFile:
                case FileTypes.DrawerImage:
                case FileTypes.ToolboxTrainingImage:
                case FileTypes.ToolKioskHwPreferences:
                {
                    // The locator builds the destination from the request, and PullFromService
                    // creates the folder if it is missing.
                    string destPath = new FileTypesLocator(request).FullPath;
                    PullFromService(request, proxy, destPath);
                    return null;
                    }
                case FileTypes.DevicePersistentStateBackup:
                case FileTypes.BinaryDownload:
                case FileTypes.DeviceBackup:
                case FileTypes.DeviceTransactionBackup:
                case FileTypes.SqlMergeExcelFile:
                case FileTypes.ServiceCertificateDownload:
                case FileTypes.ClientCertificateDownload:
                case FileTypes.DeviceClientLoadFile:
                case FileTypes.ToolCribFileUpload:
                case FileTypes.WebDatabaseBackup:
                case FileTypes.DevicePersistentStateFile:
                case FileTypes.ToolKioskFileUpload:
                case FileTypes.ComponentsFileUpload:
                case FileTypes.KitTypesFileUpload:
                case FileTypes.LockStatesFileUpload:
                case FileTypes.ToolCribGenericJoinCredentials:
                case FileTypes.ToolListsFileUpload:
                case FileTypes.DeliveryAreasFileUpload:
                case FileTypes.CurrentDeviceBinary:
                case FileTypes.AccessDatabaseSync:
                case FileTypes.AccessDatabaseTransactionBackup:
                case FileTypes.DeviceProductsFileUpload:
                case FileTypes.WebDatabaseMergeUpload:
                case FileTypes.WebLogFile:
                case FileTypes.ServiceUpdateHistory:
                case FileTypes.WebDatabaseBackupFile:
                case FileTypes.WindowsEventLogBackup:
                case FileTypes.ConfigurationPolicyFile:
                case FileTypes.ServiceHealthHistory:
                case FileTypes.ClockSyncLogFile:
                case FileTypes.ProductionServerAuxTablesFile:
                case FileTypes.DeviceConfigLogFile:
                case FileTypes.DeviceServiceConfigBackup:
                case FileTypes.DeviceConfigFile:
                    //don't bother
                    throw new NotSupportedException(string.Format($"Type {request.Type} not supported for download from service to device"));
                default:
                    // A new FileTypes value lands here until it is added to one of the groups
                    // above.
                    throw new NotImplementedException(string.Format($"Type {request.Type} not implemented"));
            }
        }

        /// <summary>
        /// Sends the local file for each uploadable type. Depending on the type, the file goes raw
        /// or zipped, under the request's own type or a substituted one, or it is copied to a local
        /// file server instead.
        /// </summary>
        private static Action<IEventAggregator> SendToService(WcfFileTransferRequest request, IFileStreamService proxy, string localFileServerPath)
        {
            switch (request.Type)
            {
                case FileTypes.JettyLogFile:
                case FileTypes.ServiceDeviceLog:
                case FileTypes.ToolControlServiceLogFile:
                case FileTypes.ServiceInformationLogFile:
                case FileTypes.ToolControlServicePowerSourceLogFile:
                case FileTypes.DeviceConfigLogFile:
                case FileTypes.DrawerFoam:
                case FileTypes.ftFoam:
                case FileTypes.ftFoamOriginal:
                case FileTypes.AlignedFoamFile:
                case FileTypes.DrawerImage:
                case FileTypes.ToolboxTrainingImage:
                case FileTypes.ToolKioskHwPreferences:
                    // The source path comes from a FileTypesLocator built from this request; the
                    // file is sent unzipped and left in place.
                    SendUnzippedToStreamService(request, proxy);
                    return null;
                case FileTypes.SqlMergeExcelFile:
                case FileTypes.ConfigurationPolicyFile:
                {
                    var locator = new FileTypesLocator(request);
                    // With no local file server path, the file goes to the service. Otherwise it
                    // is copied to the same locator layout rooted at that path, and the proxy is
                    // not used.
                    if (string.IsNullOrEmpty(localFileServerPath))
                    {
                        SendUnzippedToStreamService(request, locator.FullPath, proxy);
                    }
                    else
                    {
                        var destFileLocator = new FileTypesLocator(request, localFileServerPath);
                        SendFileToLocalFileServer(locator.FullPath, destFileLocator.FullPath, destFileLocator.Directory);
                    }
                    // The source is deleted in both branches, only after the send or copy returns;
                    // if either throws, the delete is skipped and the file stays.
                    File.Delete(locator.FullPath);
                    
                    return null;
                }
                case FileTypes.AccessDatabaseBackup:
                case FileTypes.DeviceBackup:
                    // These types are accepted for upload, but nothing is sent and the proxy is
                    // not touched.
                    return null;
                case FileTypes.DevicePersistentStateBackup:
                {
                    var locator = new FileTypesLocator(request);
                    // The file is pushed under DevicePersistentStateFile, a type that throws
                    // NotSupportedException when requested directly for upload. Index, serial,
                    // time range and file name are copied, and the source path still comes from
                    // the original request's locator.
                    WcfFileTransferRequest stateRequest = new WcfFileTransferRequest
                    {
                        Type = FileTypes.DevicePersistentStateFile,
                        TypeIndex = request.TypeIndex,
                        SerialNumber = request.SerialNumber,
                        StartTime = request.StartTime,
                        EndTime = request.EndTime,
                        FileName = request.FileName
                    };
                    SendZippedToStreamService(stateRequest, locator.FullPath, proxy);
                    return null;
                    }
                case FileTypes.WebDatabaseBackup:
                {
                    var locator = new FileTypesLocator(request);
                    // The zip entry is named from the serial, so serial "A1" gives the entry
                    // "A1.db", whatever the source file is called.
                    WcfFileTransferRequest webRequest = new WcfFileTransferRequest
                    {
                        Type = FileTypes.WebDatabaseBackupFile,
                        TypeIndex = request.TypeIndex,
                        SerialNumber = request.SerialNumber,
                        StartTime = request.StartTime,
                        EndTime = request.EndTime,
                        FileName = $"{request.SerialNumber}.db"
                    };
                    SendZippedToStreamService(webRequest, locator.FullPath, webRequest.FileName, proxy);
                    return null;
                    }
                case FileTypes.DeviceServiceConfigBackup:
                {
                    var locator = new FileTypesLocator(request);
                    // Like the web backup case, the entry name is built from the serial: serial
                    // "A1" gives "A1DeviceConfig.log".
                    WcfFileTransferRequest deviceConfigRequest = new WcfFileTransferRequest
                    {
                        Type = FileTypes.DeviceConfigFile,
                        TypeIndex = request.TypeIndex,
                        SerialNumber = request.SerialNumber,
                        StartTime = request.StartTime,
                        EndTime = request.EndTime,
                        FileName = $"{request.SerialNumber}DeviceConfig.log"
                    };
                    SendZippedToStreamService(deviceConfigRequest, locator.FullPath, deviceConfigRequest.FileName, proxy);
                    return null;
                    }
                case FileTypes.DeviceTransactionBackup:
                {
                    try
                    {
                        // TypeIndex is reused as the event log type to export. An export failure
                        // is only logged, so the upload still runs with whatever file is at the
                        // locator path, and the send fails if no such file exists.
                        WindowsEventLogExport.BackupSingleWindowsEventLog(request.SerialNumber, (WindowsEventLogTypes)request.TypeIndex);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(Log.Type.Error, $"Failed to backup windows event logs\n{ex}");
                    }
                    var locator = new FileTypesLocator(request);
                    // The exported log is pushed zipped under the WindowsEventLogBackup type, a
                    // type that is rejected when requested directly.
                    WcfFileTransferRequest winEventRequest = new WcfFileTransferRequest
                    {
                        Type = FileTypes.WindowsEventLogBackup,
                        TypeIndex = request.TypeIndex,
                        SerialNumber = request.SerialNumber,
                        StartTime = request.StartTime,
                        EndTime = request.EndTime,
                        FileName = request.FileName
                    };
                    SendZippedToStreamService(winEventRequest, locator.FullPath, proxy);
                    return null;
                }
                case FileTypes.DeviceProductsFileUpload:
                case FileTypes.ArchiveImages:
                case FileTypes.View:
                case FileTypes.EmployeeSignature:
                {
                    // These types are sent raw from the locator path and then deleted; a failed
                    // send leaves the file in place.
                    var locator = new FileTypesLocator(request);
                    SendUnzippedToStreamService(request, locator.FullPath, proxy);
                    File.Delete(locator.FullPath);

                    return null;
                }
                case FileTypes.JettyConfigFile:
                case FileTypes.BinaryDownload:
                case FileTypes.ToolControlServiceConfigFile:
                case FileTypes.ToolControlServicePersistentStateFile:
                case FileTypes.ToolControlServiceBinaryFile:
                case FileTypes.ToolControlServiceBinaryFileForUpdate:
                case FileTypes.ToolControlServiceWebServerLogFile:
                case FileTypes.ToolControlServiceClientLoadFile:
                case FileTypes.ToolControlServicePollingLogFile:
                case FileTypes.ToolControlServiceMaintenanceLogFile:
                case FileTypes.ToolControlServiceAdvanceSwitchLogFile:
                case FileTypes.ToolControlServiceSocketServerLogFile:
                case FileTypes.ServiceCertificateDownload:
                case FileTypes.ToolControlServiceHttpsClientLogFile:
                case FileTypes.ClientCertificateDownload:
                case FileTypes.DeviceClientLoadFile:
                case FileTypes.ToolCribFileUpload:
                case FileTypes.DevicePersistentStateFile:
                case FileTypes.ToolKioskFileUpload:
                case FileTypes.ComponentsFileUpload:
                case FileTypes.KitTypesFileUpload:
                case FileTypes.LockStatesFileUpload:
                case FileTypes.ToolCribGenericJoinCredentials:
                case FileTypes.ToolListsFileUpload:
                case FileTypes.DeliveryAreasFileUpload:
                case FileTypes.CurrentDeviceBinary:
                case FileTypes.AccessDatabaseSync:
                case FileTypes.AccessDatabaseTransactionBackup:
                case FileTypes.ToolControlServiceOpcClientLogFile:
                case FileTypes.WebDatabaseMergeUpload:
                case FileTypes.ToolControlServiceHttpsServerLogFile:
                case FileTypes.WebLogFile:
                case FileTypes.ServiceUpdateHistory:
                case FileTypes.WebDatabaseBackupFile:
                case FileTypes.WindowsEventLogBackup:
                case FileTypes.ToolControlServiceCathodeFile:
                case FileTypes.ServiceHealthHistory:
                case FileTypes.ClockSyncLogFile:
                case FileTypes.ProductionServerAuxTablesFile:
                case FileTypes.DeviceConfigFile:
                    //don't bother
                    throw new NotSupportedException(string.Format($"Type {request.Type} not supported for sending to service from device"));
                default:
                    throw new NotImplementedException(string.Format($"Type {request.Type} not implemented"));
            }
        }

        /// <summary>
        /// Downloads the file described by the request into destinationPath, creating its folder
        /// first. A null proxy throws before any folder is created.
        /// </summary>
        static void PullFromService(WcfFileTransferRequest request, IFileStreamService proxy, string destinationPath)
        {
            if (proxy == null)
                throw new ToolControlException(new ConditionInfo(ConditionCodes.HandleProxyNotAvailable, ConditionLocations.DeviceFilePullFromService));

            string containingFolder = Path.GetDirectoryName(destinationPath);
            if (!Directory.Exists(containingFolder))
                Directory.CreateDirectory(containingFolder);

            // A null stream is only logged, and any existing file at the destination is left as it
            // was.
            Stream stream = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => proxy.PullFile(request));
            if (stream != null)
            {
                if (File.Exists(destinationPath))
                    File.SetAttributes(destinationPath, FileAttributes.Normal);
                using (FileStream fstream = new FileStream(destinationPath, FileMode.Create))
                {
                    stream.CopyTo(fstream);
                }
            }
            else
            {
                Log.Write(Log.Type.Error, "Failed to download stream from service");
            }
        }

        /// <summary>
        /// Copies a local file into a file-server folder, creating the folder if needed. An
        /// existing destination file is truncated by FileMode.Create, and the source is opened
        /// read-only with FileShare.Read.
        /// </summary>
        private static void SendFileToLocalFileServer(string sourceFullPath, string destFullPath, string destDirectory)
        {
            if (!Directory.Exists(destDirectory))
            {
                    Directory.CreateDirectory(destDirectory);
            }

            using (FileStream fstream = new FileStream(destFullPath, FileMode.Create))
            {
                using (FileStream filestream = File.Open(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    filestream.CopyTo(fstream);
                }
            }

        }

        /// <summary>
        /// Resolves the source path from the request itself, then sends the file unzipped.
        /// </summary>
        static void SendUnzippedToStreamService(WcfFileTransferRequest request, IFileStreamService proxy)
        {
            var locator = new FileTypesLocator(request);
            SendUnzippedToStreamService(request, locator.FullPath, proxy);
        }

        static void SendUnzippedToStreamService(WcfFileTransferRequest request, string sourceFullPath, IFileStreamService proxy)
        {
            // The file is opened lazily through the delegate, only after the proxy check and
            // inside the operation context. FileShare.ReadWrite lets it be read while another
            // process still has it open for writing.
            SendToStreamService(request, proxy, () =>
                    File.Open(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        /// <summary>
        /// Same as the overload below, with the source path taken from the request's locator.
        /// </summary>
        static void SendZippedToStreamService(WcfFileTransferRequest request, IFileStreamService proxy)
        {
            var locator = new FileTypesLocator(request);
            SendZippedToStreamService(request, locator.FullPath, proxy);
        }

        static void SendZippedToStreamService(WcfFileTransferRequest request, string sourceFullPath, IFileStreamService proxy)
        {
            // Zips the single source file into a stream; how the entry is named is left to
            // ZipFilesIntoStream.
            SendToStreamService(request, proxy, () =>
                                                    StreamSaving.ZipFilesIntoStream(new[] { sourceFullPath }));
        }

        static void SendZippedToStreamService(WcfFileTransferRequest request, string sourceFullPath, string zipPathName, IFileStreamService proxy)
        {
            // The tuple pairs the source file with the name its entry gets inside the archive.
            SendToStreamService(request, proxy, () =>
                                                    StreamSaving.ZipFilesIntoStream(new[] { (sourceFullPath, zipPathName) }));
        }

        /// <summary>
        /// Shared push path for all uploads. PushFile takes only the stream, so the request is
        /// attached as context inside an OperationContextScope on the proxy's channel.
        /// </summary>
        private static void SendToStreamService(WcfFileTransferRequest request, IFileStreamService proxy, Func<Stream> getStream)
        {
            if (proxy == null)
                throw new ToolControlException(new ConditionInfo(ConditionCodes.HandleProxyNotAvailable, ConditionLocations.DeviceFilePullFromService));

            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                                                                       {
                                                                           // The cast throws InvalidCastException if the proxy
                                                                           // is not a WCF context channel. The scope makes this
                                                                           // channel's context current for the call below.
                                                                           using (new OperationContextScope((IContextChannel)proxy))
                                                                           {
                                                                               // The request is set inside the scope, so it is in
                                                                               // place before PushFile runs.
                                                                               GenericContext<WcfFileTransferRequest>.Current = new GenericContext<WcfFileTransferRequest>(request);

                                                                               // Disposing after PushFile returns closes the file
                                                                               // or zip stream, even if the push throws.
                                                                               using (var stream = getStream())
                                                                               {
                                                                                   proxy.PushFile(stream);
                                                                               }
                                                                           }
                                                                       });
        }
    }
}
