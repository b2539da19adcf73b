using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes tools, with their RFID tag (kept in Tags: a tag taken from a tool stays known, with
    /// no tool). Works on the caller's open connection and leaves it open.
    /// </summary>
    public class ToolsDb
    {
        private readonly DbConnection mConnection;
        private readonly bool mLogChanges;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">The open connection to write through.</param>
        /// <param name="logChanges">Whether each write is written to the program log.</param>
        public ToolsDb(DbConnection connection, bool logChanges = true)
        {
            mConnection = connection;
            mLogChanges = logChanges;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Adds the tool, or replaces the tool of the same ID. A tool without an ID (0 or less) gets
        /// the next free local ID, which is set on it.
        /// </summary>
        public void Add(WcfTool tool)
        {
            if (tool.ID <= 0)
            {
                tool.ID = DeviceDbSql.NextLocalId(mConnection, "Tools");
            }
            DeviceDbSql.Execute(mConnection,
                @"INSERT OR REPLACE INTO Tools (ID, MasterToolID, DefaultToolID, HomeLocationID, DeviceLocationID, PocketID, SerialNumber, CustomerID,
                    User01, User02, Quantity, MinimumQuantity, ColorTag, Deactivated)
                  VALUES (@id, @masterToolId, @defaultToolId, @homeLocationId, @deviceLocationId, @pocketId, @serialNumber, @customerId,
                    @user01, @user02, @quantity, @minimumQuantity, @colorTag, @deactivated)",
                Parameters(tool));
            SetTag(tool.ID, tool.Tag);
            if (mLogChanges)
            {
                Log.Write("Tool added: " + tool.LogInfo());
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Writes the tool over the stored tool of its ID (the kit parent is not written here).</summary>
        public void Update(WcfTool tool)
        {
            DeviceDbSql.Execute(mConnection,
                @"UPDATE Tools SET MasterToolID = @masterToolId, DefaultToolID = @defaultToolId, HomeLocationID = @homeLocationId,
                    DeviceLocationID = @deviceLocationId, PocketID = @pocketId, SerialNumber = @serialNumber, CustomerID = @customerId,
                    User01 = @user01, User02 = @user02, Quantity = @quantity, MinimumQuantity = @minimumQuantity, ColorTag = @colorTag,
                    Deactivated = @deactivated
                  WHERE ID = @id",
                Parameters(tool));
            SetTag(tool.ID, tool.Tag);
            if (mLogChanges)
            {
                Log.Write("Tool updated: " + tool.LogInfo());
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The active tool carrying that colour ID tag, or null.</summary>
        public int? GetToolIdFromColorTag(int colorTag)
        {
            object id = DeviceDbSql.Scalar(mConnection, "SELECT ID FROM Tools WHERE ColorTag = @colorTag AND Deactivated = 0 ORDER BY ID LIMIT 1",
                ("@colorTag", SqlDbType.Int, colorTag));
            return id == null ? (int?)null : System.Convert.ToInt32(id);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every active tool that has an RFID tag, with whether and to whom it is issued.</summary>
        public List<ToolTagStateData> GetToolTagStateData()
        {
            return DeviceDbSql.Query(mConnection,
                @"SELECT t.ID, g.Tag,
                    (SELECT i.EmployeeID FROM IssuedTools i WHERE i.ToolID = t.ID ORDER BY i.DateIssued, i.ID LIMIT 1) AS IssuedEmployeeID,
                    EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID) AS IsIssued
                  FROM Tools t JOIN Tags g ON g.ToolID = t.ID
                  WHERE t.Deactivated = 0
                  ORDER BY t.ID",
                reader => new ToolTagStateData(DeviceDbSql.GetInt(reader, "ID"), DeviceDbSql.GetString(reader, "Tag"),
                    DeviceDbSql.GetBool(reader, "IsIssued"), DeviceDbSql.GetNullableInt(reader, "IssuedEmployeeID")));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Gives the tool that tag (taking it from any other tool), or none; a tag the tool loses
        /// stays known without a tool.
        /// </summary>
        internal void SetTag(int toolId, string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                DeviceDbSql.Execute(mConnection, "UPDATE Tags SET ToolID = NULL WHERE ToolID = @toolId", ("@toolId", SqlDbType.Int, toolId));
                return;
            }
            DeviceDbSql.Execute(mConnection, "UPDATE Tags SET ToolID = NULL WHERE ToolID = @toolId AND Tag <> @tag",
                ("@toolId", SqlDbType.Int, toolId), ("@tag", SqlDbType.NVarChar, tag));
            int updated = DeviceDbSql.Execute(mConnection, "UPDATE Tags SET ToolID = @toolId WHERE Tag = @tag",
                ("@toolId", SqlDbType.Int, toolId), ("@tag", SqlDbType.NVarChar, tag));
            if (updated == 0)
            {
                DeviceDbSql.Execute(mConnection, "INSERT INTO Tags (Tag, ToolID) VALUES (@tag, @toolId)",
                    ("@toolId", SqlDbType.Int, toolId), ("@tag", SqlDbType.NVarChar, tag));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes the pocket from every other active tool in it, so only that tool is in the pocket.</summary>
        internal void ClearPocketOfOtherTools(int toolId, int pocketId)
        {
            int cleared = DeviceDbSql.Execute(mConnection, "UPDATE Tools SET PocketID = NULL WHERE PocketID = @pocketId AND ID <> @toolId AND Deactivated = 0",
                ("@pocketId", SqlDbType.Int, pocketId), ("@toolId", SqlDbType.Int, toolId));
            if (cleared > 0 && mLogChanges)
            {
                Log.Write($"Pocket {pocketId} taken from {cleared} other tool(s) for tool {toolId}");
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether a tool of that ID is stored.</summary>
        internal bool Exists(int toolId)
        {
            return DeviceDbSql.Scalar(mConnection, "SELECT 1 FROM Tools WHERE ID = @id", ("@id", SqlDbType.Int, toolId)) != null;
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfTool tool)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@id", SqlDbType.Int, tool.ID),
                ("@masterToolId", SqlDbType.Int, tool.MasterToolID),
                ("@defaultToolId", SqlDbType.Int, tool.DefaultToolID),
                ("@homeLocationId", SqlDbType.Int, tool.HomeLocationID),
                ("@deviceLocationId", SqlDbType.Int, tool.DeviceLocationID),
                ("@pocketId", SqlDbType.Int, tool.PocketID),
                ("@serialNumber", SqlDbType.NVarChar, tool.SerialNumber),
                ("@customerId", SqlDbType.NVarChar, tool.CustomerID),
                ("@user01", SqlDbType.NVarChar, tool.User01),
                ("@user02", SqlDbType.NVarChar, tool.User02),
                ("@quantity", SqlDbType.Decimal, tool.Quantity),
                ("@minimumQuantity", SqlDbType.Decimal, tool.MinimumQuantity),
                ("@colorTag", SqlDbType.Int, tool.ColorTag),
                ("@deactivated", SqlDbType.Bit, tool.Deactivated),
            };
        }
    }
}
