using System;
using System.Data.Common;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Shared.FileManagement
{
    /// <summary>
    /// Asks for a file to be moved between the device and the service: queues the request in the
    /// device's FileTransferRequests table (the service connection carries it out, oldest first)
    /// and tells the connection that work is waiting.
    /// </summary>
    public class FileTransferGuiRequester
    {
        private readonly WcfFileTransferRequest mRequest;
        private readonly int mLocationId;

        //---------------------------------------------------------------------------------------------
        /// <param name="request">The file and the direction (DownloadFromService).</param>
        /// <param name="locationId">The location the file belongs to, for the log; -1 for the device's own.</param>
        public FileTransferGuiRequester(WcfFileTransferRequest request, int locationId = -1)
        {
            mRequest = request ?? throw new ArgumentNullException(nameof(request));
            mLocationId = locationId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Checks and queues the request on the change's database (its open connection, or one
        /// opened for it) and, when <paramref name="publishUpdateEvent"/>, publishes
        /// <see cref="FileTransferRequestUpdateEvent"/> so the connection sends it now rather than
        /// at its next pass.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventManager, bool publishUpdateEvent = true)
        {
            mRequest.Validate();
            if (logInfo.DbConnection != null)
            {
                new FileTransferRequestDb(logInfo.DbConnection).Add(mRequest);
            }
            else
            {
                using (DbConnection connection = DalFactory.GetDbConnection(logInfo.ConnectionString))
                {
                    connection.Open();
                    new FileTransferRequestDb(connection).Add(mRequest);
                }
            }
            Log.Write($"File transfer queued for location {mLocationId} by employee {logInfo.EmployeeId}: {mRequest.LogInfo()}");

            if (publishUpdateEvent)
            {
                eventManager?.GetEvent<FileTransferRequestUpdateEvent>().Publish(new object[] { mRequest });
            }
        }
    }
}
