using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the maintenance schedules of tools, and which of them are due. A maintenance is
    /// overdue from its due time on, and warned in the warning days (of its master maintenance)
    /// before that; an overdue one is not also warned. Deactivated tools are left out of the due
    /// filters. Works on the caller's open connection and leaves it open.
    /// </summary>
    public class WcfToolMaintenanceGetter
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public WcfToolMaintenanceGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The maintenance records of the tool.</summary>
        public List<WcfToolMaintenance> FilterByToolId(int toolId)
        {
            return DeviceDbSql.Query(mConnection, ToolMaintenanceDb.SELECT_MAINTENANCE + " WHERE m.ToolID = @toolId ORDER BY m.ID", ToolMaintenanceDb.Read,
                ("@toolId", SqlDbType.Int, toolId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The maintenances within their warning days at that time, not yet due.</summary>
        public List<WcfToolMaintenance> FilterByWarnedMaintenances(DateTime time)
        {
            DateTime now = DeviceDbSql.ToUtc(time);
            return GetScheduled().Where(s => s.Maintenance.NextDue.Value > now && s.Maintenance.NextDue.Value.AddDays(-s.WarningDays) <= now)
                                 .Select(s => s.Maintenance)
                                 .ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The maintenances due at or before that time.</summary>
        public List<WcfToolMaintenance> FilterByOverdueMaintenances(DateTime time)
        {
            DateTime now = DeviceDbSql.ToUtc(time);
            return GetScheduled().Where(s => s.Maintenance.NextDue.Value <= now).Select(s => s.Maintenance).ToList();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every maintenance of an active tool that has a due time, with the warning days of its master maintenance.</summary>
        private List<(WcfToolMaintenance Maintenance, int WarningDays)> GetScheduled()
        {
            return DeviceDbSql.Query(mConnection,
                "SELECT m.ID, m.ToolID, m.MasterMaintenanceID, m.NextDue, IFNULL(mm.WarningDays, 0) AS WarningDays " +
                "FROM ToolMaintenance m JOIN Tools t ON t.ID = m.ToolID LEFT JOIN MasterMaintenance mm ON mm.ID = m.MasterMaintenanceID " +
                "WHERE t.Deactivated = 0 AND m.NextDue IS NOT NULL ORDER BY m.ToolID, m.ID",
                reader => (ToolMaintenanceDb.Read(reader), Math.Max(0, DeviceDbSql.GetInt(reader, "WarningDays"))));
        }
    }
}
