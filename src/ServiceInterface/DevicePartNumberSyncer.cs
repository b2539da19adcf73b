using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlGUI.ServiceInterface;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface
{
    /// <summary>
    /// Sends the part numbers (default tools) the device made itself, with their master tools, to
    /// the service, then moves them locally onto the ids the service answered.
    /// </summary>
    public class DevicePartNumberSyncer
    {
        /// <summary>
        /// Syncs the device's local part numbers; answers the ids of the master tools as the
        /// service now holds them (empty when the device had none of its own).
        /// </summary>
        public List<int> SyncWithService(IDeviceService service, DbConnectionStringBuilder dbConnectionString, int deviceLocationId,
                                         IUserDefinedFieldCacheProvider udfCache)
        {
            List<WcfDevicePartNumberSyncInfo> partNumbers;
            using (var conn = DalFactory.GetDbConnection(dbConnectionString))
            {
                conn.Open();
                var masterToolGetter = new WcfMasterToolGetter(conn, udfCache);
                partNumbers = new WcfDefaultToolGetter(conn).FilterByLocalIds()
                    .Select(d => new WcfDevicePartNumberSyncInfo
                    {
                        DeviceDefaultTool = d,
                        MasterToolUpdate = new WcfMasterToolUpdate(masterToolGetter.GetByPrimaryKey(d.MasterIdDefault), null)
                    })
                    .ToList();
            }

            if (partNumbers.Count == 0)
            {
                Log.Write("No local part numbers to sync to service");
                return new List<int>();
            }

            Log.Write($"Syncing {partNumbers.Count} local part numbers to service");
            // No connection is held open during the service call.
            List<WcfDevicePartNumberSyncInfo> answered = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                () => service.SyncDevicePartNumbers(partNumbers));

            using (var transaction = new TransactionScope())
            {
                using (var conn = DalFactory.GetDbConnection(dbConnectionString))
                {
                    conn.Open();
                    var syncDb = new DevicePartNumberSyncDb(conn, deviceLocationId, udfCache);
                    foreach (WcfDevicePartNumberSyncInfo partNumber in answered)
                    {
                        syncDb.RemapDevicePartNumber(partNumber);
                    }
                }
                transaction.Complete();
            }

            Log.Write("Done syncing part numbers to service");
            return answered.Select(p => p.MasterToolUpdate?.MasterTool?.Id ?? p.ServiceDefaultTool.MasterIdDefault).Distinct().ToList();
        }
    }
}
