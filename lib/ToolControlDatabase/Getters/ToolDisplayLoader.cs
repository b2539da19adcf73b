using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>Reads tools with their master tool, pocket, issues, statuses and maintenances, for the tool display getters.</summary>
    internal static class ToolDisplayLoader
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="connection">The open connection to read through.</param>
        /// <param name="toolFilter">The filter on the tools aliased t (WHERE ..., ORDER BY ...).</param>
        /// <param name="parameters">The parameters of the filter.</param>
        public static List<WcfToolDisplay> Load(DbConnection connection, string toolFilter, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            List<WcfTool> tools = WcfToolGetter.Query(connection, toolFilter, parameters);
            if (tools.Count == 0)
            {
                return new List<WcfToolDisplay>();
            }

            // The related rows of all these tools are read once each, with the tools' filter as a sub-query.
            string toolIds = $"(SELECT t.ID FROM Tools t {StripOrderBy(toolFilter)})";
            ILookup<int, WcfIssuedTool> issues = DeviceDbSql.Query(connection,
                    "SELECT i.ID, i.ToolID, i.EmployeeID, i.LocationID, i.GenericID, i.WorkOrder, i.LoggingToolID, i.Quantity, i.DateIssued " +
                    $"FROM IssuedTools i WHERE i.ToolID IN {toolIds}", IssuedToolDb.Read, parameters)
                .ToLookup(i => i.ToolId);
            ILookup<int, WcfToolStatus> statuses = DeviceDbSql.Query(connection,
                    $"{ToolStatusDb.SELECT_STATUS} WHERE s.ToolID IN {toolIds} ORDER BY s.ID", ToolStatusDb.Read, parameters)
                .ToLookup(s => s.ToolID);
            ILookup<int, WcfToolMaintenance> maintenances = DeviceDbSql.Query(connection,
                    $"{ToolMaintenanceDb.SELECT_MAINTENANCE} WHERE m.ToolID IN {toolIds} ORDER BY m.ID", ToolMaintenanceDb.Read, parameters)
                .ToLookup(m => m.ToolId);

            var masterTools = new Dictionary<int, WcfMasterTool>();
            var pockets = new Dictionary<int, WcfPocket>();
            var pocketGetter = new WcfPocketGetter(connection);
            var displays = new List<WcfToolDisplay>();
            foreach (WcfTool tool in tools)
            {
                if (!masterTools.TryGetValue(tool.MasterToolID, out WcfMasterTool masterTool))
                {
                    masterTool = DeviceDbSql.Query(connection, WcfMasterToolGetter.SELECT_MASTER_TOOL + " WHERE m.ID = @id", WcfMasterToolGetter.Read,
                        ("@id", SqlDbType.Int, tool.MasterToolID)).FirstOrDefault();
                    masterTools[tool.MasterToolID] = masterTool;
                }
                WcfPocket pocket = null;
                if (tool.PocketID.HasValue && !pockets.TryGetValue(tool.PocketID.Value, out pocket))
                {
                    pocket = pocketGetter.GetByPrimaryKey(tool.PocketID.Value);
                    pockets[tool.PocketID.Value] = pocket;
                }
                displays.Add(new WcfToolDisplay
                {
                    Tool = tool,
                    MasterTool = masterTool,
                    Pocket = pocket,
                    IssuedTools = issues[tool.ID].ToArray(),
                    ToolStatuses = statuses[tool.ID].ToArray(),
                    ToolMaintenances = maintenances[tool.ID].ToArray(),
                });
            }
            return displays;
        }

        //---------------------------------------------------------------------------------------------
        private static string StripOrderBy(string filter)
        {
            int orderBy = filter.LastIndexOf("ORDER BY", System.StringComparison.OrdinalIgnoreCase);
            return orderBy < 0 ? filter : filter.Substring(0, orderBy);
        }
    }
}
