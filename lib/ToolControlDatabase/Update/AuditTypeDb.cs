using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads which maintenance types (AuditTypes_MaintenanceTypes) and status types
    /// (AuditTypes_StatusTypes) an audit type is about. Works on the connection it is given and
    /// never closes it.
    /// </summary>
    public class AuditTypeDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public AuditTypeDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The ids of the maintenance types linked to the audit type, in id order; empty when none.</summary>
        public List<int> GetMaintenanceTypeIdsForAuditTypeId(int auditTypeId)
        {
            return DeviceDbSql.ReadIds(mConnection,
                "SELECT DISTINCT MaintenanceTypeID FROM AuditTypes_MaintenanceTypes WHERE AuditTypeID = @auditTypeId ORDER BY MaintenanceTypeID",
                ("@auditTypeId", SqlDbType.Int, auditTypeId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The ids of the status types linked to the audit type, in id order; empty when none.</summary>
        public List<int> GetStatusTypeIdsForAuditTypeId(int auditTypeId)
        {
            return DeviceDbSql.ReadIds(mConnection,
                "SELECT DISTINCT StatusTypeID FROM AuditTypes_StatusTypes WHERE AuditTypeID = @auditTypeId ORDER BY StatusTypeID",
                ("@auditTypeId", SqlDbType.Int, auditTypeId));
        }
    }
}
