using System;
using System.Data;
using System.Data.Common;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Moves the device's part numbers (default tools) and master tools to new ids, with every row
    /// that refers to them: before a join (ids of the service's range moved to local ids) and after
    /// the service answered (local part numbers moved onto the service's). Works on the caller's
    /// connection (in the caller's transaction scope) and never closes it.
    /// </summary>
    public class DevicePartNumberSyncDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection of the caller.</param>
        /// <param name="deviceLocationId">The device's location.</param>
        /// <param name="udfCache">The user-defined fields of the site.</param>
        public DevicePartNumberSyncDb(DbConnection connection, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Moves a part number from DeviceDefaultTool.Id to ServiceDefaultTool.Id, stores it with the
        /// service record's fields, and moves its master tool first when that was given a new id
        /// (MasterToolUpdate.MasterTool.Id differs from DeviceDefaultTool.MasterIdDefault).
        /// </summary>
        public void RemapDevicePartNumber(WcfDevicePartNumberSyncInfo partNumberSyncInfo)
        {
            WcfDefaultTool deviceDefaultTool = partNumberSyncInfo.DeviceDefaultTool;
            WcfMasterTool masterTool = partNumberSyncInfo.MasterToolUpdate?.MasterTool;
            if (masterTool != null && masterTool.Id != deviceDefaultTool.MasterIdDefault)
            {
                RemapMasterTool(deviceDefaultTool.MasterIdDefault, partNumberSyncInfo.MasterToolUpdate);
            }

            MoveDefaultTool(deviceDefaultTool.Id, partNumberSyncInfo.ServiceDefaultTool);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Moves the master tool stored under <paramref name="originalMasterId"/> to
        /// masterToolUpdate.MasterTool.Id, with the tools, part numbers, pockets, master maintenances
        /// and certifications that refer to it. The new id must be free.
        /// </summary>
        public void RemapMasterTool(int originalMasterId, WcfMasterToolUpdate masterToolUpdate)
        {
            int newId = masterToolUpdate.MasterTool.Id;
            if (newId == originalMasterId)
                return;

            Log.Write($"Remapping master tool {originalMasterId} to {newId}");
            foreach (string column in new[] { "MasterTools.ID", "Tools.MasterToolID", "DefaultTools.MasterIdDefault", "Pockets.MasterToolID",
                                               "MasterMaintenance.MasterToolID", "MasterTools_Certifications.MasterToolID" })
            {
                string[] parts = column.Split('.');
                Execute($"UPDATE {parts[0]} SET {parts[1]} = @newId WHERE {parts[1]} = @oldId", ("@newId", newId), ("@oldId", originalMasterId));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Puts the tools of the local part number <paramref name="localDefaultToolId"/> on the
        /// service's part number <paramref name="existingDefaultTool"/>: when the service's is
        /// already stored, the tools are moved to it and the local one is removed; otherwise the
        /// local one is moved to the service's id. Either way it ends with the service's fields.
        /// </summary>
        public void RemapDefaultTool(int localDefaultToolId, WcfDefaultTool existingDefaultTool)
        {
            MoveDefaultTool(localDefaultToolId, existingDefaultTool);
        }

        //---------------------------------------------------------------------------------------------
        private void MoveDefaultTool(int oldId, WcfDefaultTool target)
        {
            int newId = target.Id;
            if (newId != oldId)
            {
                Log.Write($"Remapping part number {oldId} to {newId}");
                Execute("UPDATE Tools SET DefaultToolID = @newId WHERE DefaultToolID = @oldId", ("@newId", newId), ("@oldId", oldId));
                if (DefaultToolExists(newId))
                    Execute("DELETE FROM DefaultTools WHERE ID = @oldId", ("@oldId", oldId));
                else
                    Execute("UPDATE DefaultTools SET ID = @newId WHERE ID = @oldId", ("@newId", newId), ("@oldId", oldId));
            }

            using (DbCommand command = DeviceDbSql.Command(mConnection,
                "INSERT OR REPLACE INTO DefaultTools (ID, PartNumber, Description, MasterIdDefault, IssueBehavior) " +
                "VALUES (@id, @partNumber, @description, @masterIdDefault, @issueBehavior)"))
            {
                DeviceDbSql.Add(command, "@id", SqlDbType.Int, newId);
                DeviceDbSql.Add(command, "@partNumber", SqlDbType.NVarChar, target.PartNumber);
                DeviceDbSql.Add(command, "@description", SqlDbType.NVarChar, target.Description);
                DeviceDbSql.Add(command, "@masterIdDefault", SqlDbType.Int, target.MasterIdDefault);
                DeviceDbSql.Add(command, "@issueBehavior", SqlDbType.Int, target.IssueBehavior);
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        private bool DefaultToolExists(int id)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, "SELECT COUNT(*) FROM DefaultTools WHERE ID = @id"))
            {
                DeviceDbSql.Add(command, "@id", SqlDbType.Int, id);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        //---------------------------------------------------------------------------------------------
        private void Execute(string sql, params (string Name, int Value)[] parameters)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, sql))
            {
                foreach ((string name, int value) in parameters)
                    DeviceDbSql.Add(command, name, SqlDbType.Int, value);
                command.ExecuteNonQuery();
            }
        }
    }
}
