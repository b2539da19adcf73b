// Stand-in for the central service that devices connect to over WCF (the product's server, not
// available here). It hosts the device contract at net.tcp://host:port/DeviceService and the file
// channel at net.tcp://host:streamingPort/FileStreamService, without security, as the device's
// ServiceConnector expects. It plays the service from what it is sent and what it keeps: the
// employees it is given (AddEmployee) sign devices in (JoinServiceStart) and log in (LogIn/LogOut);
// a joining device gets a location and a tool of its own; it keeps the tools, part numbers,
// pockets, ROIs, pallets, drawers and pocket signatures devices send (local ids get ids of its own
// counter, from 100000), answers them back and streams them to a joining device (PullDbStream);
// it keeps what devices report (event logs, sessions, batteries, parameters, device records,
// finished transfers), keeps the files they push and hands them the files in its folder, and
// calls them back (file transfer requests, service parameters). It holds no licence, so every
// licence request is refused (FileDoesNotExist). The kiosk operations are played in
// CentralServiceStandIn.Kiosk.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ToolControlDatabase.Update;
using ToolControlDevice;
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
        private readonly List<(WcfEmployee Employee, string UserName, string HashedPassword, bool[] Permissions)> mEmployees =
            new List<(WcfEmployee, string, string, bool[])>();
        private readonly Dictionary<string, WcfEmployee> mLogInBySession = new Dictionary<string, WcfEmployee>();
        private readonly Dictionary<string, WcfDevice> mDevices = new Dictionary<string, WcfDevice>();
        private readonly Dictionary<int, WcfLocation> mLocations = new Dictionary<int, WcfLocation>();
        private readonly Dictionary<int, WcfToolUpdate> mTools = new Dictionary<int, WcfToolUpdate>();
        private readonly Dictionary<int, WcfDefaultTool> mDefaultTools = new Dictionary<int, WcfDefaultTool>();
        private readonly Dictionary<int, WcfPocket> mPockets = new Dictionary<int, WcfPocket>();
        private readonly Dictionary<int, WcfRoi> mRois = new Dictionary<int, WcfRoi>();
        private readonly List<WcfPallet> mPallets = new List<WcfPallet>();
        private readonly Dictionary<(string Serial, int Drawer), WcfDrawerData> mDrawers = new Dictionary<(string, int), WcfDrawerData>();
        private readonly Dictionary<(int PocketId, PocketTrainingTypes Type), WcfPocketSignature> mPocketSignatures =
            new Dictionary<(int, PocketTrainingTypes), WcfPocketSignature>();
        /// <summary>The last id the service handed out; its ids start at 100000, below are the devices' own.</summary>
        private int mLastId = 99999;
        /// <summary>The site, the root of the service's locations, which the devices' locations sit under.</summary>
        private const int SITE_ID = 1;

        //---------------------------------------------------------------------------------------------
        /// <param name="host">The host name or address the service listens on.</param>
        /// <param name="softwareVersion">The software version the service runs (devices of another version update).</param>
        /// <param name="folder">Where the service keeps the files of its file channel (see <see cref="FilePath"/>).</param>
        public CentralServiceStandIn(string host, int port, int streamingPort, string softwareVersion, string folder)
        {
            mSoftwareVersion = softwareVersion;
            mStreamingPort = streamingPort;
            mFolder = folder;
            mLocations[SITE_ID] = new WcfLocation(LocationTypes.Admin) { Id = SITE_ID, Name = "Site" };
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

        /// <summary>
        /// Makes the employee known to the service: signs in with the badge (credential type 0) or
        /// the user name and hashed password (type 1), and holds the permissions at every device.
        /// </summary>
        public void AddEmployee(WcfEmployee employee, string userName, string hashedPassword, params Permissions[] permissions)
        {
            bool[] granted = ProfileDb.GetDefaultPermissionsArray();
            foreach (Permissions permission in permissions)
                granted[(int)permission] = true;
            lock (mLock)
                mEmployees.Add((employee, userName, hashedPassword, granted));
        }

        /// <summary>The tool the service keeps under the id; null when it keeps none.</summary>
        public WcfToolUpdate ToolOf(int toolId)
        {
            lock (mLock)
                return mTools.TryGetValue(toolId, out WcfToolUpdate tool) ? tool : null;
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

        /// <summary>The serial number of the calling device (connected or joining).</summary>
        private string CallingDevice()
        {
            lock (mLock)
                return mSerialBySession.TryGetValue(OperationContext.Current.SessionId, out string serialNumber)
                    ? serialNumber
                    : throw Fault(ConditionCodes.NoPermission, "The device has not connected");
        }

        private int NextId() => ++mLastId;

        /// <summary>The employee the credentials name: a badge (type 0, any case) or a user name and its hashed password (type 1).</summary>
        private (WcfEmployee Employee, string UserName, string HashedPassword, bool[] Permissions) EmployeeOf(int credentialType, string credential,
                                                                                                          string hashedPassword)
        {
            lock (mLock)
                return mEmployees.FirstOrDefault(e => credentialType == 0
                    ? string.Equals(e.Employee.Badge, credential, StringComparison.OrdinalIgnoreCase)
                    : credentialType == 1 && e.UserName == credential && e.HashedPassword == hashedPassword);
        }

        /// <summary>Keeps what the calling device reported.</summary>
        private void Report(object report)
        {
            string serialNumber = CallingDevice();
            lock (mLock)
            {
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

        /// <summary>The records the service keeps of the kind the request names, as DbSyncer reads them.</summary>
        public Stream PullDbStream(WcfDbStreamRequest request)
        {
            List<object> records = JoinRecords(request);
            return records != null ? RecordsStream(request.DataType, records) : PullKioskDbStream(request);
        }

        /// <summary>
        /// The records a joining device streams: those kept at the location the key names (the
        /// location itself with the ones above it; all locations, or all employees and devices, for
        /// the kinds without one); null for other kinds.
        /// </summary>
        private List<object> JoinRecords(WcfDbStreamRequest request)
        {
            int key = request.DataKey;
            lock (mLock)
            {
                List<WcfToolUpdate> tools = mTools.Values.Where(t => t.Tool?.DeviceLocationID == key).ToList();
                List<WcfPocket> pockets = mPockets.Values.Where(p => p.LocationID == key).ToList();
                string serialNumber = mDevices.Values.FirstOrDefault(d => d.InventoryLocationId == key)?.SerialNumber ?? "";
                IEnumerable<object> records = request.DataType switch
                {
                    DbStreamDataTypes.Customization or DbStreamDataTypes.CustomizationEmployeesRelation or
                        DbStreamDataTypes.CustomizationLocationsRelation => new object[0],
                    DbStreamDataTypes.Location => key == 0 ? mLocations.Values.OrderBy(l => l.Id) : PathTo(key),
                    DbStreamDataTypes.Employee => mEmployees.Select(e => e.Employee),
                    DbStreamDataTypes.Device or DbStreamDataTypes.Devices => mDevices.Values,
                    DbStreamDataTypes.Batteries_AtLocation => ReportsOf(serialNumber).OfType<List<WcfBattery>>().LastOrDefault() ?? new List<WcfBattery>(),
                    DbStreamDataTypes.DeviceParameters_AtLocation => ReportsOf(serialNumber).OfType<List<WcfParameter>>().LastOrDefault() ?? new List<WcfParameter>(),
                    DbStreamDataTypes.DrawerData => mDrawers.Where(d => d.Key.Serial == serialNumber).Select(d => d.Value),
                    DbStreamDataTypes.Pockets_AtLocation => pockets,
                    DbStreamDataTypes.Rois_AtLocation => pockets.Where(p => mRois.ContainsKey(p.ROIID)).Select(p => mRois[p.ROIID]),
                    DbStreamDataTypes.Pallets_AtLocation => mPallets.Where(p => p.LocationID == key),
                    DbStreamDataTypes.PocketSignatures_AtLocation => mPocketSignatures.Values.Where(s => pockets.Any(p => p.ID == s.PocketID)),
                    DbStreamDataTypes.Tools_AtLocation => tools.Select(t => t.Tool),
                    DbStreamDataTypes.ToolStatus_AtLocation => tools.SelectMany(t => t.ToolStatuses ?? new WcfToolStatus[0]),
                    DbStreamDataTypes.ToolMaintenance_AtLocation => tools.SelectMany(t => t.ToolMaintenances ?? new WcfToolMaintenance[0]),
                    DbStreamDataTypes.ToolParentChilds_AtLocation => tools.SelectMany(t => t.KitTools ?? new WcfToolsParentChild[0]),
                    DbStreamDataTypes.IssuedTools_AtLocation => tools.Where(t => t.IssuedTool != null).Select(t => t.IssuedTool),
                    _ => null
                };
                return records?.ToList();
            }
        }

        /// <summary>The location and the ones above it, the root first; none for a location the service does not keep.</summary>
        private IEnumerable<WcfLocation> PathTo(int locationId) =>
            !mLocations.TryGetValue(locationId, out WcfLocation location) ? Enumerable.Empty<WcfLocation>()
                : (location.ParentId.HasValue ? PathTo(location.ParentId.Value) : Enumerable.Empty<WcfLocation>()).Append(location);

        /// <summary>The records as a database stream holds them: a List of the kind's record type (DataContractSerializer).</summary>
        private static Stream RecordsStream(DbStreamDataTypes dataType, IEnumerable<object> records)
        {
            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(DbSyncer.RecordType(dataType)));
            foreach (object record in records)
                list.Add(record);
            var stream = new MemoryStream();
            new DataContractSerializer(list.GetType()).WriteObject(stream, list);
            stream.Position = 0;
            return stream;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Signs the device in for the employee the credentials name (ServiceJoinUnauthorized for
        /// unknown ones). A device joining for the first time gets a location and a tool of its
        /// own; the service holds a backup of it when it keeps tools at that location.
        /// </summary>
        public WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string softwareVersion, int credentialType, string credential, string hashedPassword)
        {
            WcfEmployee employee = EmployeeOf(credentialType, credential, hashedPassword).Employee
                                   ?? throw Fault(ConditionCodes.ServiceJoinUnauthorized, "Unknown credentials");
            lock (mLock)
            {
                mSerialBySession[OperationContext.Current.SessionId] = serialNumber;
                if (!mDevices.TryGetValue(serialNumber, out WcfDevice device))
                {
                    var location = new WcfLocation(AbstractNewDeviceSetupDb.GetLocationType(SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber).Type))
                    {
                        Id = NextId(),
                        Name = serialNumber,
                        ParentId = SITE_ID
                    };
                    mLocations[location.Id] = location;
                    device = mDevices[serialNumber] = new WcfDevice { SerialNumber = serialNumber, InventoryLocationId = location.Id, ToolId = NextId() };
                    var tool = new WcfTool(device.ToolId.Value) { SerialNumber = serialNumber, HomeLocationID = location.Id, DeviceLocationID = location.Id };
                    mTools[tool.ID] = new WcfToolUpdate { ToolID = tool.ID, Tool = tool };
                }
                return new WcfDeviceJoinServiceInfo
                {
                    ConnectionInfo = new WcfServiceConnectionInfo { SoftwareVersion = mSoftwareVersion, StreamingPort = mStreamingPort },
                    BackupIsAvailable = mTools.Values.Any(t => t.Tool?.DeviceLocationID == device.InventoryLocationId && t.ToolID != device.ToolId),
                    JoiningLocationId = device.InventoryLocationId,
                    JoiningToolId = device.ToolId.Value,
                    JoiningEmployeeId = employee.Id
                };
            }
        }

        /// <summary>The tools kept at the joining device's location (its own tool aside) leave it, deactivated when asked.</summary>
        public void JoinServiceMerge(bool deactivateBackup)
        {
            string serialNumber = CallingDevice();
            lock (mLock)
            {
                WcfDevice device = mDevices[serialNumber];
                foreach (WcfToolUpdate tool in mTools.Values.Where(t => t.Tool?.DeviceLocationID == device.InventoryLocationId && t.ToolID != device.ToolId))
                {
                    tool.Tool.DeviceLocationID = 0;
                    tool.Tool.Deactivated |= deactivateBackup;
                }
            }
        }

        /// <summary>Keeps the sub-locations under the service's ids, flagging a customer id another location holds.</summary>
        public WcfDeviceSubLocationSyncInfo SyncSubLocations(WcfDeviceSubLocationSyncInfo subLocationSyncInfo)
        {
            lock (mLock)
                foreach (WcfDeviceLocationSyncInfo subLocation in subLocationSyncInfo.SubLocations)
                {
                    WcfLocation location = subLocation.LocationUpdate.Location;
                    location.Id = location.Id >= 100000 ? location.Id : NextId();
                    subLocation.CustomerIdConflict = !string.IsNullOrEmpty(location.CustomerId) &&
                                                     mLocations.Values.Any(l => l.Id != location.Id && l.CustomerId == location.CustomerId);
                    if (!subLocation.CustomerIdConflict)
                        mLocations[location.Id] = location;
                }
            return subLocationSyncInfo;
        }

        /// <summary>Keeps the drawer's pockets, ROIs and pallets, giving those with local ids ids of the service.</summary>
        public WcfDeviceDrawerSyncInfo SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerSyncInfo, int employeeId)
        {
            lock (mLock)
            {
                var pocketIds = new Dictionary<int, int>();
                foreach (WcfPocketSyncData pocket in drawerSyncInfo.PocketInfo)
                {
                    if (pocket.Roi != null)
                    {
                        pocket.Roi.ID = pocket.LocalRoiID >= 100000 ? pocket.LocalRoiID : NextId();
                        pocket.Pocket.ROIID = pocket.Roi.ID;
                        mRois[pocket.Roi.ID] = pocket.Roi;
                    }
                    pocket.Pocket.ID = pocketIds[pocket.LocalPocketID] = pocket.LocalPocketID >= 100000 ? pocket.LocalPocketID : NextId();
                    mPockets[pocket.Pocket.ID] = pocket.Pocket;
                }
                foreach (WcfPallet pallet in drawerSyncInfo.PalletInfo ?? new List<WcfPallet>())
                {
                    pallet.PalletPocketID = pocketIds.TryGetValue(pallet.PalletPocketID, out int palletPocketId) ? palletPocketId : pallet.PalletPocketID;
                    pallet.ToolPocketID = pocketIds.TryGetValue(pallet.ToolPocketID, out int toolPocketId) ? toolPocketId : pallet.ToolPocketID;
                    mPallets.RemoveAll(p => p.ToolPocketID == pallet.ToolPocketID);
                    mPallets.Add(pallet);
                }
            }
            return drawerSyncInfo;
        }

        public void UpdateDrawerRois(WcfDeviceDrawerSyncInfo drawerSyncInfo)
        {
            lock (mLock)
                foreach (WcfPocketSyncData pocket in drawerSyncInfo.PocketInfo.Where(p => p.Roi != null))
                    mRois[pocket.Roi.ID] = pocket.Roi;
        }

        /// <summary>Keeps the part numbers: one the service knows (same part number and issue behaviour) answers as the service's, a new one gets ids for it and its master tool.</summary>
        public List<WcfDevicePartNumberSyncInfo> SyncDevicePartNumbers(List<WcfDevicePartNumberSyncInfo> partNumbers)
        {
            lock (mLock)
                foreach (WcfDevicePartNumberSyncInfo partNumber in partNumbers)
                {
                    WcfDefaultTool local = partNumber.DeviceDefaultTool;
                    partNumber.ServiceDefaultTool = KnownDefaultTool(local) ?? Keep(new WcfDefaultTool(NextId(), local.PartNumber, local.Description,
                        local.MasterIdDefault >= 100000 ? local.MasterIdDefault : NextId(), local.IssueBehavior));
                    if (partNumber.MasterToolUpdate?.MasterTool != null)
                        partNumber.MasterToolUpdate.MasterTool.Id = partNumber.ServiceDefaultTool.MasterIdDefault;
                }
            return partNumbers;
        }

        /// <summary>Adds the device's part number, or answers the one the service already has.</summary>
        public WcfDefaultTool AddDefaultTool(WcfDefaultTool defaultTool)
        {
            lock (mLock)
                return KnownDefaultTool(defaultTool) ?? Keep(new WcfDefaultTool(NextId(), defaultTool.PartNumber, defaultTool.Description,
                                                                                defaultTool.MasterIdDefault, defaultTool.IssueBehavior));
        }

        private WcfDefaultTool KnownDefaultTool(WcfDefaultTool defaultTool) =>
            mDefaultTools.Values.FirstOrDefault(d => d.PartNumber == defaultTool.PartNumber && d.IssueBehavior == defaultTool.IssueBehavior);

        private WcfDefaultTool Keep(WcfDefaultTool defaultTool) => mDefaultTools[defaultTool.Id] = defaultTool;

        /// <summary>
        /// Keeps each tool with what its update carries; a tool with a local id gets an id of the
        /// service. Answers each update (ToolID as sent) with the tool as kept. Faults with NotUnique
        /// validation errors when a tag, colour tag or customer id is another active tool's.
        /// </summary>
        public List<WcfToolUpdate> UpdateTools(List<WcfToolUpdate> toolUpdates)
        {
            lock (mLock)
            {
                ValidationError[] conflicts = toolUpdates.Where(u => u.Tool != null).SelectMany(u => new[]
                {
                    Conflict(u, FieldTypes.Tag, t => t.Tag),
                    Conflict(u, FieldTypes.ColorTag, t => t.ColorTag?.ToString()),
                    Conflict(u, FieldTypes.CustomerId, t => t.CustomerID)
                }).Where(c => c != null).ToArray();
                if (conflicts.Length > 0)
                    throw new FaultException<CustomFault>(new CustomFault(new ConditionInfo(ConditionCodes.InvalidParameterValue, ConditionLocations.ServiceConnection,
                                                                                           "Values held by other tools"), conflicts), "Values held by other tools");

                return toolUpdates.Select(update =>
                {
                    int id = update.ToolID >= 100000 ? update.ToolID : NextId();
                    if (!mTools.TryGetValue(id, out WcfToolUpdate kept))
                        kept = mTools[id] = new WcfToolUpdate { ToolID = id };
                    if (update.Tool != null)
                    {
                        kept.Tool = update.Tool;
                        kept.Tool.ID = id;
                    }
                    if (update.UpdateIssuedTool)
                        kept.IssuedTool = update.IssuedTool;
                    kept.ToolStatuses = update.ToolStatuses ?? kept.ToolStatuses;
                    kept.ToolMaintenances = update.ToolMaintenances ?? kept.ToolMaintenances;
                    kept.KitTools = update.KitTools ?? kept.KitTools;
                    if (kept.Tool != null && update.PocketIdUpdate.HasValue)
                        kept.Tool.PocketID = update.PocketIdUpdate == -1 ? null : update.PocketIdUpdate;
                    if (kept.Tool != null && update.QuantityUpdate.HasValue)
                        kept.Tool.Quantity = update.QuantityUpdate.Value;
                    // Its rows follow the tool to the service's id.
                    Array.ForEach(kept.ToolStatuses ?? new WcfToolStatus[0], status => status.ToolID = id);
                    Array.ForEach(kept.ToolMaintenances ?? new WcfToolMaintenance[0], maintenance => maintenance.ToolId = id);
                    if (kept.IssuedTool != null)
                        kept.IssuedTool.ToolId = id;
                    return new WcfToolUpdate { ToolID = update.ToolID, Tool = kept.Tool };
                }).ToList();
            }
        }

        /// <summary>A NotUnique error when another active tool the service keeps has the update's value of the field.</summary>
        private ValidationError Conflict(WcfToolUpdate update, FieldTypes field, Func<WcfTool, string> value)
        {
            string wanted = value(update.Tool);
            WcfToolUpdate owner = string.IsNullOrEmpty(wanted) ? null
                : mTools.Values.FirstOrDefault(t => t.ToolID != update.ToolID && t.Tool != null && !t.Tool.Deactivated && value(t.Tool) == wanted);
            return owner == null ? null : new ValidationError(update.ToolID, field, owner.ToolID, wanted, $"{field} {wanted} is tool {owner.ToolID}'s");
        }

        /// <summary>The tool as the service keeps it, with its kit rows (NotFound for a tool it does not keep).</summary>
        public WcfToolUpdate GetToolUpdate(int toolId) => ToolOf(toolId) ?? throw Fault(ConditionCodes.NotFound, $"No tool {toolId}");

        public void ToolResponsibilityUpdateComplete(int toolId) => Report(toolId);

        public void UpdatePocket(WcfPocket pocket)
        {
            lock (mLock)
                mPockets[pocket.ID] = pocket;
        }

        public void UpdateDrawerData(WcfDrawerData drawerData)
        {
            string serialNumber = CallingDevice();
            lock (mLock)
                mDrawers[(serialNumber, drawerData.DrawerNumber)] = drawerData;
        }

        public void UpdatePocketSignatures(List<WcfPocketSignature> pocketSignatures)
        {
            lock (mLock)
                foreach (WcfPocketSignature signature in pocketSignatures)
                    mPocketSignatures[(signature.PocketID, signature.TrainingType)] = signature;
        }

        /// <summary>Logs the employee the credentials name in at the calling device (NoPermission for unknown ones).</summary>
        public WcfDropOffDeviceLogInInfo LogIn(int credentialType, string credential, string hashedPassword)
        {
            var employee = EmployeeOf(credentialType, credential, hashedPassword);
            if (employee.Employee == null)
                throw Fault(ConditionCodes.NoPermission, "Unknown credentials");
            lock (mLock)
            {
                mLogInBySession[OperationContext.Current.SessionId] = employee.Employee;
                if (mSerialBySession.TryGetValue(OperationContext.Current.SessionId, out string serialNumber))
                    SetEmployeeAtDevice(serialNumber, employee.Employee.Id);
            }
            return new WcfDropOffDeviceLogInInfo { Employee = employee.Employee, Permissions = employee.Permissions.ToArray() };
        }

        /// <summary>Ends the log-in of the calling device.</summary>
        public void LogOut()
        {
            lock (mLock)
            {
                mLogInBySession.Remove(OperationContext.Current.SessionId);
                if (mSerialBySession.TryGetValue(OperationContext.Current.SessionId, out string serialNumber))
                    SetEmployeeAtDevice(serialNumber, null);
            }
        }
    }
}
