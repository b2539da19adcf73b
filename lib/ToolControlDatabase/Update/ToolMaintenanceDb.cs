using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>Writes the maintenance schedules of tools. Works on the caller's open connection and leaves it open.</summary>
    public class ToolMaintenanceDb
    {
        internal const string SELECT_MAINTENANCE =
            "SELECT m.ID, m.ToolID, m.MasterMaintenanceID, m.NextDue FROM ToolMaintenance m";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public ToolMaintenanceDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the record, or replaces the record of the same ID; one without an ID (0 or less) gets the next free local ID, set on it.</summary>
        public void Add(WcfToolMaintenance maintenance)
        {
            if (maintenance.Id <= 0)
            {
                maintenance.Id = DeviceDbSql.NextLocalId(mConnection, "ToolMaintenance");
            }
            DeviceDbSql.Execute(mConnection,
                @"INSERT OR REPLACE INTO ToolMaintenance (ID, ToolID, MasterMaintenanceID, NextDue)
                  VALUES (@id, @toolId, @masterMaintenanceId, @nextDue)",
                ("@id", SqlDbType.Int, maintenance.Id),
                ("@toolId", SqlDbType.Int, maintenance.ToolId),
                ("@masterMaintenanceId", SqlDbType.Int, maintenance.MasterMaintenanceId),
                ("@nextDue", SqlDbType.NVarChar, DeviceDbSql.UtcText(maintenance.NextDue)));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes the maintenance records of deactivated tools.</summary>
        public void DeleteAllAssignedToDeactivatedTools()
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM ToolMaintenance WHERE ToolID IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Replaces every maintenance record of the tool with the given ones.</summary>
        internal void ReplaceForTool(int toolId, WcfToolMaintenance[] maintenances)
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM ToolMaintenance WHERE ToolID = @toolId", ("@toolId", SqlDbType.Int, toolId));
            foreach (WcfToolMaintenance maintenance in maintenances)
            {
                maintenance.ToolId = toolId;
                Add(maintenance);
            }
        }

        //---------------------------------------------------------------------------------------------
        internal static WcfToolMaintenance Read(DbDataReader reader)
        {
            return new WcfToolMaintenance
            {
                Id = DeviceDbSql.GetInt(reader, "ID"),
                ToolId = DeviceDbSql.GetInt(reader, "ToolID"),
                MasterMaintenanceId = DeviceDbSql.GetInt(reader, "MasterMaintenanceID"),
                NextDue = DeviceDbSql.GetUtcDate(reader, "NextDue"),
            };
        }
    }
}
