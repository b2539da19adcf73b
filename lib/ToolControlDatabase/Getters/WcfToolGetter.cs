using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads tools. A tool's RFID tag comes from the Tags table and its kit parent from
    /// ToolsParentChild. Works on the caller's open connection and leaves it open.
    /// </summary>
    public class WcfToolGetter
    {
        /// <summary>The tool columns, with Tag and ParentToolID, of the tools aliased t.</summary>
        internal const string SELECT_TOOL =
            "SELECT t.ID, t.MasterToolID, t.DefaultToolID, t.HomeLocationID, t.DeviceLocationID, t.PocketID, t.SerialNumber, t.CustomerID, " +
            "t.User01, t.User02, t.Quantity, t.MinimumQuantity, t.ColorTag, t.Deactivated, " +
            "(SELECT g.Tag FROM Tags g WHERE g.ToolID = t.ID ORDER BY g.ID LIMIT 1) AS Tag, " +
            "(SELECT pc.ParentID FROM ToolsParentChild pc WHERE pc.ChildID = t.ID ORDER BY pc.ID LIMIT 1) AS ParentToolID " +
            "FROM Tools t";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public WcfToolGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tool of that ID, or null.</summary>
        public WcfTool GetByPrimaryKey(int id)
        {
            return DeviceDbSql.Query(mConnection, SELECT_TOOL + " WHERE t.ID = @id", Read, ("@id", SqlDbType.Int, id)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The active tool in that pocket, or null.</summary>
        public WcfTool GetByPocketId(int pocketId)
        {
            return DeviceDbSql.Query(mConnection, SELECT_TOOL + " WHERE t.PocketID = @pocketId AND t.Deactivated = 0 ORDER BY t.ID", Read,
                ("@pocketId", SqlDbType.Int, pocketId)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        internal static List<WcfTool> Query(DbConnection connection, string where, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            return DeviceDbSql.Query(connection, SELECT_TOOL + " " + where, Read, parameters);
        }

        //---------------------------------------------------------------------------------------------
        internal static WcfTool Read(DbDataReader reader)
        {
            return new WcfTool
            {
                ID = DeviceDbSql.GetInt(reader, "ID"),
                MasterToolID = DeviceDbSql.GetInt(reader, "MasterToolID"),
                DefaultToolID = DeviceDbSql.GetInt(reader, "DefaultToolID"),
                HomeLocationID = DeviceDbSql.GetInt(reader, "HomeLocationID"),
                DeviceLocationID = DeviceDbSql.GetInt(reader, "DeviceLocationID"),
                PocketID = DeviceDbSql.GetNullableInt(reader, "PocketID"),
                SerialNumber = DeviceDbSql.GetString(reader, "SerialNumber"),
                CustomerID = DeviceDbSql.GetString(reader, "CustomerID"),
                User01 = DeviceDbSql.GetString(reader, "User01"),
                User02 = DeviceDbSql.GetString(reader, "User02"),
                Quantity = DeviceDbSql.GetDecimal(reader, "Quantity"),
                MinimumQuantity = DeviceDbSql.GetNullableDecimal(reader, "MinimumQuantity"),
                ColorTag = DeviceDbSql.GetNullableInt(reader, "ColorTag"),
                Deactivated = DeviceDbSql.GetBool(reader, "Deactivated"),
                Tag = DeviceDbSql.GetString(reader, "Tag"),
                ParentToolID = DeviceDbSql.GetNullableInt(reader, "ParentToolID"),
            };
        }
    }
}
