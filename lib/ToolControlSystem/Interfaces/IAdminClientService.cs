using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// What a logged-in client asks of the service: the log-in itself and, through
    /// <see cref="IDropOffDeviceService"/>, the kiosk work. Screens reach it as
    /// IDisplayManagerInfo.ServiceInterface; a device's channel (<see cref="IDeviceService"/>)
    /// is one.
    /// </summary>
    [ServiceContract(Namespace = ServiceContractNames.Namespace)]
    public interface IAdminClientService : IDropOffDeviceService
    {
        /// <summary>
        /// Logs the employee in at the calling device: credential type 0 = badge (credential),
        /// 1 = user name (credential) and hashed password. Answers the employee with the device's
        /// configuration and the employee's permissions there; faults with NoPermission when the
        /// employee may not log in.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDropOffDeviceLogInInfo LogIn(int credentialType, string credential, string hashedPassword);

    }
}
