using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes the statuses tools hold; a stored status is an active one, an ended status is
    /// removed. Works on the caller's open connection and leaves it open.
    /// </summary>
    public class ToolStatusDb
    {
        internal const string SELECT_STATUS = "SELECT s.ToolID, s.StatusID, s.EmployeeID, s.DateApplied, s.Info FROM ToolStatus s";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public ToolStatusDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the status; one the tool already holds is overwritten with the new details.</summary>
        public void Add(WcfToolStatus status)
        {
            if (Set(status) == false)
            {
                DeviceDbSql.Execute(mConnection,
                    "UPDATE ToolStatus SET EmployeeID = @employeeId, DateApplied = @dateApplied, Info = @info WHERE ToolID = @toolId AND StatusID = @statusId",
                    Parameters(status));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes the statuses of deactivated tools.</summary>
        public void DeleteAllAssignedToDeactivatedTools()
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM ToolStatus WHERE ToolID IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Gives the tool the status unless it holds it already; true when it was added.</summary>
        internal bool Set(WcfToolStatus status)
        {
            if (Holds(status.ToolID, status.StatusID))
            {
                return false;
            }
            DeviceDbSql.Execute(mConnection,
                "INSERT INTO ToolStatus (ToolID, StatusID, EmployeeID, DateApplied, Info) VALUES (@toolId, @statusId, @employeeId, @dateApplied, @info)",
                Parameters(status));
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Ends the status of the tool; true when the tool held it.</summary>
        internal bool Clear(int toolId, int statusId)
        {
            return DeviceDbSql.Execute(mConnection, "DELETE FROM ToolStatus WHERE ToolID = @toolId AND StatusID = @statusId",
                ("@toolId", SqlDbType.Int, toolId), ("@statusId", SqlDbType.Int, statusId)) > 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Replaces every status of the tool with the given ones.</summary>
        internal void ReplaceForTool(int toolId, IEnumerable<WcfToolStatus> statuses)
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM ToolStatus WHERE ToolID = @toolId", ("@toolId", SqlDbType.Int, toolId));
            foreach (WcfToolStatus status in statuses)
            {
                status.ToolID = toolId;
                Set(status);
            }
        }

        //---------------------------------------------------------------------------------------------
        private bool Holds(int toolId, int statusId)
        {
            return DeviceDbSql.Scalar(mConnection, "SELECT 1 FROM ToolStatus WHERE ToolID = @toolId AND StatusID = @statusId",
                ("@toolId", SqlDbType.Int, toolId), ("@statusId", SqlDbType.Int, statusId)) != null;
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfToolStatus status)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@toolId", SqlDbType.Int, status.ToolID),
                ("@statusId", SqlDbType.Int, status.StatusID),
                ("@employeeId", SqlDbType.Int, status.EmployeeID),
                ("@dateApplied", SqlDbType.NVarChar, DeviceDbSql.UtcText(status.DateApplied)),
                ("@info", SqlDbType.Int, status.Info),
            };
        }

        //---------------------------------------------------------------------------------------------
        internal static WcfToolStatus Read(DbDataReader reader)
        {
            return new WcfToolStatus
            {
                ToolID = DeviceDbSql.GetInt(reader, "ToolID"),
                StatusID = DeviceDbSql.GetInt(reader, "StatusID"),
                EmployeeID = DeviceDbSql.GetNullableInt(reader, "EmployeeID"),
                DateApplied = DeviceDbSql.GetUtcDate(reader, "DateApplied") ?? System.DateTime.MinValue,
                Info = DeviceDbSql.GetNullableInt(reader, "Info"),
            };
        }
    }
}
