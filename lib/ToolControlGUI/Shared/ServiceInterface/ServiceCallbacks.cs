using System;
using System.Data.Common;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Shared.ServiceInterface
{
    /// <summary>
    /// The device's side of the service's callbacks: each call is queued in the device's
    /// database (a file transfer request, a pending update) or stored (service parameters), the
    /// screens and the connection are told through the display's events, and a failure is
    /// reported to the connection as a communication error of its area (cleared by the next
    /// success).
    /// </summary>
    public class ServiceCallbacks : IDeviceServiceCallback
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly string mSerialNumber;
        private readonly Action<ConditionLocations, ConditionInfo> mCommunicationErrorCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The device's display (database, events).</param>
        /// <param name="serialNumber">The device's serial number, given to requests that name none.</param>
        /// <param name="communicationErrorCallback">Told the outcome of each callback by area (Normal clears).</param>
        public ServiceCallbacks(IDisplayManagerInfo info, string serialNumber, Action<ConditionLocations, ConditionInfo> communicationErrorCallback)
        {
            mInfo = info;
            mSerialNumber = serialNumber;
            mCommunicationErrorCallback = communicationErrorCallback;
        }

        //---------------------------------------------------------------------------------------------
        public void FileTransferRequested(WcfFileTransferRequest request)
        {
            Handle(ConditionLocations.FileTransferRequest, () =>
            {
                if (string.IsNullOrEmpty(request.SerialNumber))
                {
                    request.SerialNumber = mSerialNumber;
                }
                request.Validate();
                WithConnection(connection => new FileTransferRequestDb(connection).Add(request));
                Log.Write("Service requested file transfer: " + request.LogInfo());
                mInfo.EventManager.GetEvent<FileTransferRequestUpdateEvent>().Publish(new object[] { request });
            });
        }

        //---------------------------------------------------------------------------------------------
        public void ToolResponsibilityUpdated(int toolId, int newHomeLocationId, int employeeId)
        {
            Handle(ConditionLocations.ServiceConnection, () =>
            {
                QueuePendingUpdate(new WcfPendingUpdate
                {
                    UpdateType = PendingUpdateTypes.ToolResponsibilityUpdate,
                    ToolId = toolId,
                    UpdateId = employeeId,
                    LocationId = newHomeLocationId,
                    TimeUpdated = DateTime.UtcNow
                });
                Log.Write($"Service handed tool {toolId} to the device (home location {newHomeLocationId}, employee {employeeId})");
            });
        }

        //---------------------------------------------------------------------------------------------
        public void ToolDeactivated(int toolId)
        {
            Handle(ConditionLocations.ServiceConnection, () =>
            {
                QueuePendingUpdate(new WcfPendingUpdate
                {
                    UpdateType = PendingUpdateTypes.ToolDeactivateUpdate,
                    ToolId = toolId,
                    TimeUpdated = DateTime.UtcNow
                });
                Log.Write($"Service deactivated tool {toolId}");
            });
        }

        //---------------------------------------------------------------------------------------------
        public void ServiceParametersUpdated(WcfServiceParameters serviceParameters)
        {
            Handle(ConditionLocations.ServiceConnection, () =>
            {
                WithConnection(connection => new ServiceParametersDb(connection).Update(serviceParameters));
                Log.Write("Service parameters updated");
                mInfo.EventManager.GetEvent<ServiceParametersUpdateEvent>().Publish(serviceParameters);
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Queues the update and asks the connection to send it now.</summary>
        private void QueuePendingUpdate(WcfPendingUpdate update)
        {
            WithConnection(connection => new PendingUpdateDb(connection).UpdateForDevice(update));
            mInfo.EventManager.GetEvent<ServiceConnectionPulseEvent>().Publish(false);
        }

        //---------------------------------------------------------------------------------------------
        private void WithConnection(Action<DbConnection> work)
        {
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                work(connection);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs a callback's work; its outcome goes to the communication error callback, and nothing is thrown back to the service.</summary>
        private void Handle(ConditionLocations location, Action work)
        {
            ConditionInfo outcome;
            try
            {
                work();
                outcome = new ConditionInfo(ConditionCodes.Normal, location);
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Error, $"Service callback at {location} failed: {ex}");
                outcome = ex is ToolControlException toolControlException && toolControlException.Condition != null
                    ? toolControlException.Condition
                    : new ConditionInfo(ConditionCodes.Exception, location, ex.Message);
            }
            mCommunicationErrorCallback?.Invoke(location, outcome);
        }
    }
}
