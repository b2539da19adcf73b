using System.Collections.Generic;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// The duplex contract between a device and the service (the device's main channel): the
    /// device connects or joins, sends what it queued (tools, drawers, pockets, parameters,
    /// batteries, sessions, event logs) and fetches tools handed to it; the service calls back
    /// through <see cref="IDeviceServiceCallback"/>. Every operation faults with a
    /// <see cref="CustomFault"/> carrying the condition (and, for rejected records, the
    /// validation errors).
    /// </summary>
    [ServiceContract(Namespace = ServiceContractNames.Namespace, CallbackContract = typeof(IDeviceServiceCallback),
                     SessionMode = SessionMode.Required)]
    public interface IDeviceService : IAdminClientService
    {
        /// <summary>
        /// Opens the session of an enrolled device. Answers the service's software version and the
        /// streaming port of its file channel; faults with NoPermission for a deactivated device.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfServiceConnectionInfo Connect(string serialNumber, string softwareVersion);

        /// <summary>What the service says of itself (name, version, site).</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfServiceInfo GetServiceInfo();

        /// <summary>
        /// Starts the join of a device: credential type 0 = badge (credential, no password),
        /// 1 = user name (credential) with the hashed password. Answers where the device joins
        /// (location, tool, serial number, employee), whether the service holds a backup of it,
        /// and the connection info; faults with ServiceJoinUnauthorized for bad credentials.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string softwareVersion, int credentialType,
                                                  string credential, string hashedPassword);

        /// <summary>
        /// The joining device merges into the service: the tools the service still holds for the
        /// device are abandoned, and deactivated when <paramref name="deactivateBackup"/>.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void JoinServiceMerge(bool deactivateBackup);

        /// <summary>Adds or updates the joining device's sub-locations; answers them with the service's ids and any tag or customer-id conflicts.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceSubLocationSyncInfo SyncSubLocations(WcfDeviceSubLocationSyncInfo subLocationSyncInfo);

        /// <summary>Stores a drawer's pockets and pallets for the employee responsible; answers the pockets with the service's ids.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceDrawerSyncInfo SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerSyncInfo, int employeeId);

        /// <summary>Stores the ROIs of a drawer's pockets.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdateDrawerRois(WcfDeviceDrawerSyncInfo drawerSyncInfo);

        /// <summary>
        /// Stores the device's part numbers; answers each with the service's part number and
        /// master tool (new ids for those the service did not know).
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfDevicePartNumberSyncInfo> SyncDevicePartNumbers(List<WcfDevicePartNumberSyncInfo> partNumbers);

        /// <summary>Adds a part number the device made; answers it with the service's id.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDefaultTool AddDefaultTool(WcfDefaultTool defaultTool);

        /// <summary>
        /// Stores the tools with their statuses, maintenance, issue and kit rows; answers them with
        /// the service's ids. Faults with validation errors (NotUnique with the owner's id) for
        /// values another tool holds.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolUpdate> UpdateTools(List<WcfToolUpdate> toolUpdates);

        /// <summary>A tool (with its kit rows) the service hands to the device.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolUpdate GetToolUpdate(int toolId);

        /// <summary>The device took over (or gave up) the tool the service handed over.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ToolResponsibilityUpdateComplete(int toolId);

        /// <summary>Keeps the device's backed-up parameters.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void BackupDeviceParameters(List<WcfParameter> parameters);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdatePocket(WcfPocket pocket);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdateDrawerData(WcfDrawerData drawerData);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdatePocketSignatures(List<WcfPocketSignature> pocketSignatures);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportBatteryStatus(List<WcfBattery> batteries);

        /// <summary>A session ended at the device.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportSession(WcfSession session);

        /// <summary>Stores the device's own record (e.g. its last connection).</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void DeviceUpdate(WcfDeviceUpdate deviceUpdate);

        /// <summary>Stores a batch of the device's event-log rows.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportEventLog(List<WcfEventLog> eventLogs);

        /// <summary>The device finished a transfer the service asked for.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void FileTransferComplete(WcfFileTransferRequest request);
    }
}
