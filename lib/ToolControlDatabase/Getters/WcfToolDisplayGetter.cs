using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the active tools with what the screens show of them. Given status types, a tool's
    /// statuses are limited to those types. Works on the caller's open connection and leaves it open.
    /// </summary>
    public class WcfToolDisplayGetter
    {
        private readonly DbConnection mConnection;
        private readonly HashSet<int> mStatusTypeIds;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">The open connection to read through.</param>
        /// <param name="udfCache">The user-defined fields (the tools' values are read with the tools).</param>
        public WcfToolDisplayGetter(DbConnection connection, IUserDefinedFieldCacheProvider udfCache)
            : this(connection, udfCache, null)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">The open connection to read through.</param>
        /// <param name="udfCache">The user-defined fields (the tools' values are read with the tools).</param>
        /// <param name="statusTypes">The status types to read; null for all.</param>
        public WcfToolDisplayGetter(DbConnection connection, IUserDefinedFieldCacheProvider udfCache, List<WcfStatusType> statusTypes)
        {
            mConnection = connection;
            mStatusTypeIds = statusTypes == null ? null : new HashSet<int>(statusTypes.Select(s => s.Id));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every active tool.</summary>
        public List<WcfToolDisplay> GetAll()
        {
            return Limit(ToolDisplayLoader.Load(mConnection, "WHERE t.Deactivated = 0 ORDER BY t.ID"));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The active tools issued to the employee.</summary>
        public List<WcfToolDisplay> FilterByIssuedToEmployee(int employeeId)
        {
            return Limit(ToolDisplayLoader.Load(mConnection,
                "WHERE t.Deactivated = 0 AND EXISTS (SELECT 1 FROM IssuedTools ie WHERE ie.ToolID = t.ID AND ie.EmployeeID = @employeeId) ORDER BY t.ID",
                ("@employeeId", SqlDbType.Int, employeeId)));
        }

        //---------------------------------------------------------------------------------------------
        private List<WcfToolDisplay> Limit(List<WcfToolDisplay> displays)
        {
            if (mStatusTypeIds != null)
            {
                displays.ForEach(d => d.ToolStatuses = d.ToolStatuses.Where(s => mStatusTypeIds.Contains(s.StatusID)).ToArray());
            }
            return displays;
        }
    }
}
