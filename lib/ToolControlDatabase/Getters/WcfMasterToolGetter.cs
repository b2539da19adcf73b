using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>Reads master tools. Works on the caller's open connection and leaves it open.</summary>
    public class WcfMasterToolGetter
    {
        internal const string SELECT_MASTER_TOOL =
            "SELECT m.ID, m.PartNumber, m.Description, m.IssueBehavior, m.IssueUnit, m.IssueVerify, m.ReturnVerify FROM MasterTools m";

        private readonly DbConnection mConnection;
        private int mLastLocalIdHandedOut;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">The open connection to read through.</param>
        /// <param name="udfCache">The user-defined fields (master tools carry no values of them on the device).</param>
        public WcfMasterToolGetter(DbConnection connection, IUserDefinedFieldCacheProvider udfCache)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The master tool of that ID, or null.</summary>
        public WcfMasterTool GetByPrimaryKey(int id)
        {
            return DeviceDbSql.Query(mConnection, SELECT_MASTER_TOOL + " WHERE m.ID = @id", Read, ("@id", SqlDbType.Int, id)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The master tools with a service ID (100000 and up) that tools use.</summary>
        public List<WcfMasterTool> FilterByNonLocalIdsAssignedToTools()
        {
            return DeviceDbSql.Query(mConnection,
                SELECT_MASTER_TOOL + " WHERE m.ID >= @serviceIdStart AND EXISTS (SELECT 1 FROM Tools t WHERE t.MasterToolID = m.ID) ORDER BY m.ID",
                Read, ("@serviceIdStart", SqlDbType.Int, DeviceDbSql.FIRST_SERVICE_ID));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A free local ID (below 100000): each call gives another one, even before the first is used.</summary>
        public int GetNextAvailableLocalId()
        {
            mLastLocalIdHandedOut = Math.Max(DeviceDbSql.NextLocalId(mConnection, "MasterTools"), mLastLocalIdHandedOut + 1);
            return mLastLocalIdHandedOut;
        }

        //---------------------------------------------------------------------------------------------
        internal static WcfMasterTool Read(DbDataReader reader)
        {
            return new WcfMasterTool
            {
                Id = DeviceDbSql.GetInt(reader, "ID"),
                PartNumber = DeviceDbSql.GetString(reader, "PartNumber"),
                Description = DeviceDbSql.GetString(reader, "Description"),
                IssueBehavior = (IssueBehavior)DeviceDbSql.GetInt(reader, "IssueBehavior"),
                IssueUnit = DeviceDbSql.GetNullableInt(reader, "IssueUnit"),
                IssueVerify = DeviceDbSql.GetNullableInt(reader, "IssueVerify"),
                ReturnVerify = DeviceDbSql.GetNullableInt(reader, "ReturnVerify"),
            };
        }
    }
}
