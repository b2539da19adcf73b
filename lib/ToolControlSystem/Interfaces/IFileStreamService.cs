using System.IO;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// The service's file channel (its own endpoint on the streaming port the service names at
    /// Connect or at the join): files go whole as streams. A push names its file in the message
    /// header that <see cref="GenericContext{T}"/> carries, since a streamed operation takes the
    /// stream as its only body.
    /// </summary>
    [ServiceContract(Namespace = ServiceContractNames.Namespace)]
    public interface IFileStreamService
    {
        /// <summary>
        /// The file the request names (its type, index, serial number and file name), read from
        /// its start; faults with FileDoesNotExist when the service holds no such file.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream PullFile(WcfFileTransferRequest request);

        /// <summary>
        /// Stores the stream as the file named by the <see cref="WcfFileTransferRequest"/> in the
        /// call's <see cref="GenericContext{T}"/> header.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void PushFile(Stream fileStream);

        /// <summary>
        /// The records of one kind (and key) from the service's database, serialized one after the
        /// other as the request's data type says (see DbSyncer).
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream PullDbStream(WcfDbStreamRequest request);
    }
}
