// Stand-in for the central service that devices connect to over WCF (the product's server, not
// available here). It hosts the device contract at net.tcp://host:port/DeviceService and the file
// channel at net.tcp://host:streamingPort/FileStreamService, without security, as the device's
// ServiceConnector expects, and plays a running service for devices already enrolled: it takes
// their connections, keeps what they report (event logs, sessions, batteries, parameters, device
// records, finished transfers), keeps the files they push and hands them the files in its folder,
// and calls them back (file transfer requests, service parameters). Joining, logging in and the
// tool and drawer work of the real service are not played: those operations fault. The kiosk
// work is in CentralServiceStandIn.Kiosk.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ToolControlGUI.ServiceInterface;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace CentralService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public partial class CentralServiceStandIn : IDeviceService, IFileStreamService, IDisposable
    {
        private readonly string mSoftwareVersion;
        private readonly int mStreamingPort;
        private readonly string mFolder;
        private readonly ServiceHost mHost;
        private readonly object mLock = new object();
        private readonly Dictionary<string, string> mSerialBySession = new Dictionary<string, string>();
        private readonly Dictionary<string, IDeviceServiceCallback> mCallbacks = new Dictionary<string, IDeviceServiceCallback>();
        private readonly Dictionary<string, List<object>> mReports = new Dictionary<string, List<object>>();

        //---------------------------------------------------------------------------------------------
        /// <param name="host">The host name or address the service listens on.</param>
        /// <param name="softwareVersion">The software version the service runs (devices of another version update).</param>
        /// <param name="folder">Where the service keeps the files of its file channel (see <see cref="FilePath"/>).</param>
        public CentralServiceStandIn(string host, int port, int streamingPort, string softwareVersion, string folder)
        {
            mSoftwareVersion = softwareVersion;
            mStreamingPort = streamingPort;
            mFolder = folder;
            mHost = new ServiceHost(this);
            mHost.AddServiceEndpoint(typeof(IDeviceService), Binding(TransferMode.Buffered), $"net.tcp://{host}:{port}/DeviceService");
            mHost.AddServiceEndpoint(typeof(IFileStreamService), Binding(TransferMode.Streamed), $"net.tcp://{host}:{streamingPort}/FileStreamService");
            mHost.Open();
        }

        public void Dispose()
        {
            mHost.Abort();
        }

        private static Binding Binding(TransferMode transferMode)
        {
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                TransferMode = transferMode,
                MaxReceivedMessageSize = int.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue
            };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            return ServiceConnector.WithoutTransactionFlow(binding);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The serial numbers of the devices connected now.</summary>
        public IReadOnlyList<string> ConnectedDevices
        {
            get { lock (mLock) return mCallbacks.Keys.ToList(); }
        }

        /// <summary>What the device has reported, in order: each call's argument as it arrived.</summary>
        public IReadOnlyList<object> ReportsOf(string serialNumber)
        {
            lock (mLock)
                return mReports.TryGetValue(serialNumber, out List<object> reports) ? reports.ToList() : new List<object>();
        }

        /// <summary>Where the file channel keeps the file a request names: folder\serial\type\index\name (the type when unnamed).</summary>
        public string FilePath(WcfFileTransferRequest request)
        {
            return Path.Combine(mFolder, request.SerialNumber ?? "", request.Type.ToString(), request.TypeIndex.ToString(),
                                request.FileName ?? request.Type.ToString());
        }

        /// <summary>Asks the connected device to send (or fetch) a file.</summary>
        public void RequestFileTransfer(string serialNumber, WcfFileTransferRequest request) => CallbackOf(serialNumber).FileTransferRequested(request);

        /// <summary>Tells the connected device the site's service parameters.</summary>
        public void UpdateServiceParameters(string serialNumber, WcfServiceParameters serviceParameters) => CallbackOf(serialNumber).ServiceParametersUpdated(serviceParameters);

        private IDeviceServiceCallback CallbackOf(string serialNumber)
        {
            lock (mLock)
                return mCallbacks.TryGetValue(serialNumber, out IDeviceServiceCallback callback)
                    ? callback
                    : throw new InvalidOperationException($"Device {serialNumber} is not connected");
        }

        private static FaultException<CustomFault> Fault(ConditionCodes condition, string details)
        {
            return new FaultException<CustomFault>(new CustomFault(new ConditionInfo(condition, ConditionLocations.ServiceConnection, details)), details);
        }

        private static FaultException<CustomFault> NotPlayed() => Fault(ConditionCodes.InvalidParameters, "Not played by the service stand-in");

        /// <summary>Keeps what the calling device reported.</summary>
        private void Report(object report)
        {
            string serialNumber;
            lock (mLock)
            {
                if (!mSerialBySession.TryGetValue(OperationContext.Current.SessionId, out serialNumber))
                    throw Fault(ConditionCodes.NoPermission, "The device has not connected");
                if (!mReports.ContainsKey(serialNumber))
                    mReports[serialNumber] = new List<object>();
                mReports[serialNumber].Add(report);
            }
        }

        //---------------------------------------------------------------------------------------------
        public WcfServiceConnectionInfo Connect(string serialNumber, string softwareVersion)
        {
            OperationContext context = OperationContext.Current;
            lock (mLock)
            {
                mSerialBySession[context.SessionId] = serialNumber;
                mCallbacks[serialNumber] = context.GetCallbackChannel<IDeviceServiceCallback>();
            }
            context.Channel.Closed += (sender, e) => { lock (mLock) mCallbacks.Remove(serialNumber); };
            return new WcfServiceConnectionInfo { SoftwareVersion = mSoftwareVersion, StreamingPort = mStreamingPort };
        }

        public WcfServiceInfo GetServiceInfo() => new WcfServiceInfo { ServiceName = "Service stand-in", SoftwareVersion = mSoftwareVersion };

        public void ReportEventLog(List<WcfEventLog> eventLogs) => Report(eventLogs);

        public void ReportSession(WcfSession session) => Report(session);

        public void ReportBatteryStatus(List<WcfBattery> batteries) => Report(batteries);

        public void BackupDeviceParameters(List<WcfParameter> parameters) => Report(parameters);

        public void DeviceUpdate(WcfDeviceUpdate deviceUpdate) => Report(deviceUpdate);

        public void FileTransferComplete(WcfFileTransferRequest request) => Report(request);

        //---------------------------------------------------------------------------------------------
        public Stream PullFile(WcfFileTransferRequest request)
        {
            string path = FilePath(request);
            if (!File.Exists(path))
                throw Fault(ConditionCodes.FileDoesNotExist, path);
            return File.OpenRead(path);
        }

        public void PushFile(Stream fileStream)
        {
            string path = FilePath(GenericContext<WcfFileTransferRequest>.Current.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = File.Create(path))
                fileStream.CopyTo(file);
        }

        public Stream PullDbStream(WcfDbStreamRequest request) => PullKioskDbStream(request);

        //---------------------------------------------------------------------------------------------
        public WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string softwareVersion, int credentialType, string credential, string hashedPassword) => throw NotPlayed();
        public void JoinServiceMerge(bool deactivateBackup) => throw NotPlayed();
        public WcfDeviceSubLocationSyncInfo SyncSubLocations(WcfDeviceSubLocationSyncInfo subLocationSyncInfo) => throw NotPlayed();
        public WcfDeviceDrawerSyncInfo SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerSyncInfo, int employeeId) => throw NotPlayed();
        public void UpdateDrawerRois(WcfDeviceDrawerSyncInfo drawerSyncInfo) => throw NotPlayed();
        public List<WcfDevicePartNumberSyncInfo> SyncDevicePartNumbers(List<WcfDevicePartNumberSyncInfo> partNumbers) => throw NotPlayed();
        public WcfDefaultTool AddDefaultTool(WcfDefaultTool defaultTool) => throw NotPlayed();
        public List<WcfToolUpdate> UpdateTools(List<WcfToolUpdate> toolUpdates) => throw NotPlayed();
        public WcfToolUpdate GetToolUpdate(int toolId) => throw NotPlayed();
        public void ToolResponsibilityUpdateComplete(int toolId) => throw NotPlayed();
        public void UpdatePocket(WcfPocket pocket) => throw NotPlayed();
        public void UpdateDrawerData(WcfDrawerData drawerData) => throw NotPlayed();
        public void UpdatePocketSignatures(List<WcfPocketSignature> pocketSignatures) => throw NotPlayed();
        public WcfDropOffDeviceLogInInfo LogIn(int credentialType, string credential, string hashedPassword) => throw NotPlayed();
        public void LogOut() => throw NotPlayed();
    }
}
