using System.Data.Common;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.ServiceInterface;
using ToolControlDevice.StateManagers;
using ToolControlGUI.Shared.Devices;
using ToolControlSystem.Enums;

namespace ToolControlDevice
{
    /// <summary>
    /// The shutdown handler of a device that keeps its data in its own database. On a deactivation
    /// it forgets the service: the stored service address, port and HTTPS flag and the join-resume
    /// credentials are cleared, and the device is no longer marked enrolled, so after the restart
    /// it runs without a service until it is joined again.
    /// </summary>
    public class ShutdownHandlerDb : AbstractShutdownHandler
    {
        //---------------------------------------------------------------------------------------------
        public ShutdownHandlerDb(IMediator mediator, ShutdownRequestInfo shutdownInfo)
            : base(mediator, shutdownInfo)
        {
        }

        //---------------------------------------------------------------------------------------------
        protected override void ClearServiceConnectionValues()
        {
            if (mMediator.DbConnectionString == null)
            {
                Log.Write(Log.Type.Warning, "No device database, no service connection values to clear");
                return;
            }

            using (DbConnection connection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
            {
                connection.Open();

                DeviceServiceResumeJoin.ClearRestartCredentials(connection, mMediator.DeviceParameters);
                new DeviceParametersDb(connection).UpdateSingleParameter(ParameterNamesDevice.DeviceEnrolled, null, secureCredentialsBoolean: false);
            }

            Log.Write(Log.Type.IMPORTANT, "Service connection values cleared");
        }
    }
}
