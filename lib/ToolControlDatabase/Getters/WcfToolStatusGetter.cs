using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the statuses tools hold. Each filter reads the database, unless <see cref="Execute"/>
    /// has read every status first: the filters then work on what it read. Works on the caller's
    /// open connection and leaves it open.
    /// </summary>
    public class WcfToolStatusGetter
    {
        private readonly DbConnection mConnection;
        private List<WcfToolStatus> mAllStatuses;

        //---------------------------------------------------------------------------------------------
        public WcfToolStatusGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads every status now, for the filters that follow; returns this getter.</summary>
        public WcfToolStatusGetter Execute()
        {
            mAllStatuses = DeviceDbSql.Query(mConnection, ToolStatusDb.SELECT_STATUS + " ORDER BY s.ToolID, s.StatusID", ToolStatusDb.Read);
            return this;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The statuses of that type, by tool.</summary>
        public List<WcfToolStatus> FilterByStatusType(ToolStatuses statusType)
        {
            if (mAllStatuses != null)
            {
                return mAllStatuses.Where(s => s.StatusID == (int)statusType).ToList();
            }
            return DeviceDbSql.Query(mConnection, ToolStatusDb.SELECT_STATUS + " WHERE s.StatusID = @statusId ORDER BY s.ToolID", ToolStatusDb.Read,
                ("@statusId", SqlDbType.Int, (int)statusType));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The statuses the tool holds.</summary>
        public List<WcfToolStatus> FilterByToolId(int toolId)
        {
            if (mAllStatuses != null)
            {
                return mAllStatuses.Where(s => s.ToolID == toolId).ToList();
            }
            return DeviceDbSql.Query(mConnection, ToolStatusDb.SELECT_STATUS + " WHERE s.ToolID = @toolId ORDER BY s.StatusID", ToolStatusDb.Read,
                ("@toolId", SqlDbType.Int, toolId));
        }
    }
}
