using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads and writes the issues of tools. A tool issued to several employees (a quantity tool)
    /// has one record each. Works on the caller's open connection and leaves it open.
    /// </summary>
    public class IssuedToolDb
    {
        private const string SELECT_ISSUED =
            "SELECT i.ID, i.ToolID, i.EmployeeID, i.LocationID, i.GenericID, i.WorkOrder, i.LoggingToolID, i.Quantity, i.DateIssued FROM IssuedTools i";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public IssuedToolDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the issue record, or replaces the record of the same ID; one without an ID (0 or less) gets a new one, set on it.</summary>
        public void Add(WcfIssuedTool issuedTool)
        {
            DeviceDbSql.Execute(mConnection,
                @"INSERT OR REPLACE INTO IssuedTools (ID, ToolID, EmployeeID, LocationID, GenericID, WorkOrder, LoggingToolID, Quantity, DateIssued)
                  VALUES (@id, @toolId, @employeeId, @locationId, @genericId, @workOrder, @loggingToolId, @quantity, @dateIssued)",
                ("@id", SqlDbType.Int, issuedTool.Id > 0 ? (object)issuedTool.Id : null),
                ("@toolId", SqlDbType.Int, issuedTool.ToolId),
                ("@employeeId", SqlDbType.Int, issuedTool.EmployeeId),
                ("@locationId", SqlDbType.Int, issuedTool.LocationId),
                ("@genericId", SqlDbType.Int, issuedTool.GenericId),
                ("@workOrder", SqlDbType.NVarChar, issuedTool.WorkOrder),
                ("@loggingToolId", SqlDbType.Int, issuedTool.LoggingToolId > 0 ? issuedTool.LoggingToolId : issuedTool.ToolId),
                ("@quantity", SqlDbType.Decimal, issuedTool.Quantity > 0 ? issuedTool.Quantity : 1m),
                ("@dateIssued", SqlDbType.NVarChar, DeviceDbSql.UtcText(issuedTool.DateIssued)));
            if (issuedTool.Id <= 0)
            {
                issuedTool.Id = DeviceDbSql.LastInsertId(mConnection);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The (earliest) issue record of the tool of that ID, or null when the tool is not issued.</summary>
        public WcfIssuedTool GetById(int toolId)
        {
            return Query("WHERE i.ToolID = @toolId ORDER BY i.DateIssued, i.ID LIMIT 1", ("@toolId", SqlDbType.Int, toolId)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every issue record of the employee, oldest first.</summary>
        public List<WcfIssuedTool> GetListOfAllIssuedToEmployee(int employeeId)
        {
            return Query("WHERE i.EmployeeID = @employeeId ORDER BY i.DateIssued, i.ID", ("@employeeId", SqlDbType.Int, employeeId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The past-due rule, setting side: every active tool issued before <paramref name="earlierThan"/>
        /// that does not hold the IssuedPassedDueTime status yet, once, with its earliest issue record.
        /// </summary>
        public List<WcfIssuedTool> GetListOfIssuedToolsNeedingPastDueStatusSet(DateTime earlierThan)
        {
            return Query(
                @"JOIN Tools t ON t.ID = i.ToolID
                  WHERE t.Deactivated = 0 AND i.DateIssued IS NOT NULL AND i.DateIssued < @cutoff
                    AND i.ID = (SELECT i2.ID FROM IssuedTools i2 WHERE i2.ToolID = i.ToolID ORDER BY i2.DateIssued, i2.ID LIMIT 1)
                    AND NOT EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = i.ToolID AND s.StatusID = @pastDue)
                  ORDER BY i.ToolID",
                ("@cutoff", SqlDbType.NVarChar, DeviceDbSql.UtcText(earlierThan)),
                ("@pastDue", SqlDbType.Int, (int)ToolStatuses.IssuedPassedDueTime));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The past-due rule, clearing side: every tool holding the IssuedPassedDueTime status that
        /// is no longer an active tool issued before <paramref name="earlierThan"/> (returned,
        /// re-issued later, deactivated, or the cutoff moved).
        /// </summary>
        public List<int> GetToolIdsNeedingPastDueStatusCleared(DateTime earlierThan)
        {
            return DeviceDbSql.Query(mConnection,
                @"SELECT DISTINCT s.ToolID FROM ToolStatus s
                  WHERE s.StatusID = @pastDue
                    AND NOT EXISTS (SELECT 1 FROM IssuedTools i JOIN Tools t ON t.ID = i.ToolID
                                    WHERE i.ToolID = s.ToolID AND t.Deactivated = 0 AND i.DateIssued IS NOT NULL AND i.DateIssued < @cutoff)
                  ORDER BY s.ToolID",
                reader => reader.GetInt32(0),
                ("@cutoff", SqlDbType.NVarChar, DeviceDbSql.UtcText(earlierThan)),
                ("@pastDue", SqlDbType.Int, (int)ToolStatuses.IssuedPassedDueTime));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes the issue records of deactivated tools.</summary>
        public void DeleteAllAssignedToDeactivatedTools()
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM IssuedTools WHERE ToolID IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every issue record of the tool, oldest first.</summary>
        internal List<WcfIssuedTool> GetListForTool(int toolId)
        {
            return Query("WHERE i.ToolID = @toolId ORDER BY i.DateIssued, i.ID", ("@toolId", SqlDbType.Int, toolId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Replaces every issue record of the tool with the given one (none when null).</summary>
        internal void ReplaceForTool(int toolId, WcfIssuedTool issuedTool)
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM IssuedTools WHERE ToolID = @toolId", ("@toolId", SqlDbType.Int, toolId));
            if (issuedTool != null)
            {
                issuedTool.ToolId = toolId;
                issuedTool.Id = 0;
                Add(issuedTool);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Takes back that quantity of the tool, oldest issues first: a record fully returned is
        /// removed, a partly returned one keeps the rest. Returns the quantity that was taken back.
        /// </summary>
        internal decimal Return(int toolId, decimal quantity)
        {
            decimal left = quantity;
            foreach (WcfIssuedTool issue in GetListForTool(toolId))
            {
                if (left <= 0)
                {
                    break;
                }
                decimal held = issue.Quantity > 0 ? issue.Quantity : 1m;
                if (held <= left)
                {
                    DeviceDbSql.Execute(mConnection, "DELETE FROM IssuedTools WHERE ID = @id", ("@id", SqlDbType.Int, issue.Id));
                    left -= held;
                }
                else
                {
                    DeviceDbSql.Execute(mConnection, "UPDATE IssuedTools SET Quantity = @quantity WHERE ID = @id",
                        ("@quantity", SqlDbType.Decimal, held - left), ("@id", SqlDbType.Int, issue.Id));
                    left = 0;
                }
            }
            return quantity - left;
        }

        //---------------------------------------------------------------------------------------------
        private List<WcfIssuedTool> Query(string where, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            return DeviceDbSql.Query(mConnection, SELECT_ISSUED + " " + where, Read, parameters);
        }

        //---------------------------------------------------------------------------------------------
        internal static WcfIssuedTool Read(DbDataReader reader)
        {
            return new WcfIssuedTool
            {
                Id = DeviceDbSql.GetInt(reader, "ID"),
                ToolId = DeviceDbSql.GetInt(reader, "ToolID"),
                EmployeeId = DeviceDbSql.GetInt(reader, "EmployeeID"),
                LocationId = DeviceDbSql.GetNullableInt(reader, "LocationID"),
                GenericId = DeviceDbSql.GetNullableInt(reader, "GenericID"),
                WorkOrder = DeviceDbSql.GetString(reader, "WorkOrder"),
                LoggingToolId = DeviceDbSql.GetInt(reader, "LoggingToolID"),
                Quantity = DeviceDbSql.GetDecimal(reader, "Quantity"),
                DateIssued = DeviceDbSql.GetUtcDate(reader, "DateIssued") ?? DateTime.MinValue,
            };
        }
    }
}
