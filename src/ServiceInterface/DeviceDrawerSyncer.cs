/*
 * Reads one drawer's pocket and pallet sync data from the local database, sends it to the device
 * service, and applies the pocket remapping the service sends back. The read uses its own
 * connection, which is closed before the service call, so no connection stays open during the
 * remote round trip. The remap is written inside a transaction scope, so it commits as a whole or
 * not at all.
 */
using System.Transactions;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface
{
    public class DeviceDrawerSyncer
    {
        public void SyncWithService(IDeviceService service, System.Data.Common.DbConnectionStringBuilder dbConnectionString, 
                                    int employeeId, int deviceLocationId, int drawerNumber, IUserDefinedFieldCacheProvider udfCache)
        {
            Log.Write($"About to sync drawer {drawerNumber} to service");

            WcfDeviceDrawerSyncInfo syncInfo;
            using (var conn = DalFactory.GetDbConnection(dbConnectionString))
            {
                conn.Open();
                // The pallet list may be null, and the log line below counts that as zero; the
                // pocket list is counted directly.
                syncInfo = new DeviceToolSyncDb(conn, employeeId, udfCache).GetDrawerSyncInfoForService(drawerNumber, deviceLocationId);
            }

            Log.Write($"Syncing {syncInfo.PocketInfo.Count} pockets with {syncInfo.PalletInfo?.Count ?? 0} pallet relationships to service");

            var remapInfo = service.SyncDeviceDrawer(syncInfo, employeeId);

            Log.Write("Service returned drawer sync data, processing...");

            using (var transaction = new TransactionScope())
            {
                using (var conn = DalFactory.GetDbConnection(dbConnectionString))
                {
                    conn.Open();
                    new DeviceToolSyncDb(conn, employeeId, udfCache).RemapDevicePockets(remapInfo);
                }

                // Without Complete, disposing the scope rolls back the remap written on the
                // enlisted connection.
                transaction.Complete();
            }

            Log.Write("Done syncing drawer to service");
       }
    }
}
