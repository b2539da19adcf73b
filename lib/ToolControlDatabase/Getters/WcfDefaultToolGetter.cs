using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>Reads part numbers (default tools). Works on the caller's open connection and leaves it open.</summary>
    public class WcfDefaultToolGetter
    {
        internal const string SELECT_DEFAULT_TOOL = "SELECT d.ID, d.PartNumber, d.Description, d.MasterIdDefault, d.IssueBehavior FROM DefaultTools d";

        private readonly DbConnection mConnection;
        private int mLastLocalIdHandedOut;

        //---------------------------------------------------------------------------------------------
        public WcfDefaultToolGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The default tool of that ID, or null.</summary>
        public WcfDefaultTool GetByPrimaryKey(int id)
        {
            return Query("WHERE d.ID = @id", ("@id", SqlDbType.Int, id)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The default tools of that part number (case-insensitive) and issue behavior.</summary>
        public List<WcfDefaultTool> FilterByPartNumberAndIssueBehavior(string partNumber, IssueBehavior issueBehavior)
        {
            return Query("WHERE d.PartNumber = @partNumber COLLATE NOCASE AND d.IssueBehavior = @issueBehavior ORDER BY d.ID",
                ("@partNumber", SqlDbType.NVarChar, partNumber), ("@issueBehavior", SqlDbType.Int, (int)issueBehavior));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The default tools with a service ID (100000 and up) that tools use.</summary>
        public List<WcfDefaultTool> FilterByNonLocalIdsAssignedToTools()
        {
            return Query("WHERE d.ID >= @serviceIdStart AND EXISTS (SELECT 1 FROM Tools t WHERE t.DefaultToolID = d.ID) ORDER BY d.ID",
                ("@serviceIdStart", SqlDbType.Int, DeviceDbSql.FIRST_SERVICE_ID));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The default tools the device made itself (local IDs, below 100000), by ID.</summary>
        public List<WcfDefaultTool> FilterByLocalIds()
        {
            return Query("WHERE d.ID < @serviceIdStart ORDER BY d.ID", ("@serviceIdStart", SqlDbType.Int, DeviceDbSql.FIRST_SERVICE_ID));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A free local ID (below 100000): each call gives another one, even before the first is used.</summary>
        public int GetNextAvailableLocalId()
        {
            mLastLocalIdHandedOut = Math.Max(DeviceDbSql.NextLocalId(mConnection, "DefaultTools"), mLastLocalIdHandedOut + 1);
            return mLastLocalIdHandedOut;
        }

        //---------------------------------------------------------------------------------------------
        private List<WcfDefaultTool> Query(string where, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            return DeviceDbSql.Query(mConnection, SELECT_DEFAULT_TOOL + " " + where, Read, parameters);
        }

        //---------------------------------------------------------------------------------------------
        internal static WcfDefaultTool Read(DbDataReader reader)
        {
            return new WcfDefaultTool(DeviceDbSql.GetInt(reader, "ID"), DeviceDbSql.GetString(reader, "PartNumber"),
                DeviceDbSql.GetString(reader, "Description"), DeviceDbSql.GetInt(reader, "MasterIdDefault"),
                (IssueBehavior)DeviceDbSql.GetInt(reader, "IssueBehavior"));
        }
    }
}
