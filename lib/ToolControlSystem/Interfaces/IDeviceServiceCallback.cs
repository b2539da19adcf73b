using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// What the service tells a connected device over its <see cref="IDeviceService"/> session.
    /// The calls are one-way: the device queues the work and its connection manager carries it
    /// out.
    /// </summary>
    [ServiceContract(Namespace = ServiceContractNames.Namespace)]
    public interface IDeviceServiceCallback
    {
        /// <summary>The service wants a file sent (DownloadFromService false) or fetched (true).</summary>
        [OperationContract(IsOneWay = true)]
        void FileTransferRequested(WcfFileTransferRequest request);

        /// <summary>
        /// A tool (ToolId) is handed to the device: the device fetches it with GetToolUpdate, makes
        /// <paramref name="newHomeLocationId"/> its home and logs the change for the employee.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ToolResponsibilityUpdated(int toolId, int newHomeLocationId, int employeeId);

        /// <summary>A tool of the device was deactivated at the service.</summary>
        [OperationContract(IsOneWay = true)]
        void ToolDeactivated(int toolId);

        /// <summary>The site's service parameters changed.</summary>
        [OperationContract(IsOneWay = true)]
        void ServiceParametersUpdated(WcfServiceParameters serviceParameters);
    }
}
