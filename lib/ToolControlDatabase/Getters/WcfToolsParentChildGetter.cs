using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>Reads kit members. Works on the caller's open connection and leaves it open.</summary>
    public class WcfToolsParentChildGetter
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public WcfToolsParentChildGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The members of the kit; a member's Id is its child tool's ID.</summary>
        public List<WcfToolsParentChild> FilterByParentId(int parentId)
        {
            return DeviceDbSql.Query(mConnection, ToolsParentChildDb.SELECT_PARENT_CHILD + " WHERE pc.ParentID = @parentId ORDER BY pc.ID",
                ToolsParentChildDb.Read, ("@parentId", SqlDbType.Int, parentId));
        }
    }
}
