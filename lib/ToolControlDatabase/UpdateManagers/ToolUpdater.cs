using System.Collections.Generic;
using System.Data;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Stores tool data as the service sends it (<see cref="WcfToolUpdate"/>): the tool record is
    /// added or overwritten, and each part the update carries (issue, maintenances, statuses, kit
    /// members, pocket, quantity) replaces the stored one. Nothing is queued for the service.
    /// </summary>
    public class ToolUpdater : IDbUpdateManager
    {
        private readonly List<WcfToolUpdate> mUpdates;
        private readonly bool mFixLinking;
        private readonly bool mLogChanges;

        //---------------------------------------------------------------------------------------------
        /// <param name="update">The tool data.</param>
        /// <param name="udfCache">The user-defined fields (the tool record carries its values).</param>
        /// <param name="fixLinking">Whether a pocket the tool takes is taken from any other tool in it.</param>
        /// <param name="logChanges">Whether each tool written is written to the program log.</param>
        public ToolUpdater(WcfToolUpdate update, IUserDefinedFieldCacheProvider udfCache, bool fixLinking = true, bool logChanges = true)
            : this(new List<WcfToolUpdate> { update }, udfCache, fixLinking, logChanges)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="updates">The tool data, stored in order.</param>
        /// <param name="udfCache">The user-defined fields (the tool records carry their values).</param>
        /// <param name="fixLinking">Whether a pocket a tool takes is taken from any other tool in it.</param>
        /// <param name="logChanges">Whether each tool written is written to the program log.</param>
        public ToolUpdater(List<WcfToolUpdate> updates, IUserDefinedFieldCacheProvider udfCache, bool fixLinking = true, bool logChanges = true)
        {
            mUpdates = updates ?? new List<WcfToolUpdate>();
            mFixLinking = fixLinking;
            mLogChanges = logChanges;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the updates on the log info's connection, which is left open.</summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var tools = new ToolsDb(connection, mLogChanges);
            bool kitsChanged = false;
            foreach (WcfToolUpdate update in mUpdates)
            {
                int toolId = update.Tool?.ID ?? update.ToolID;
                if (update.Tool != null)
                {
                    if (tools.Exists(update.Tool.ID))
                    {
                        tools.Update(update.Tool);
                    }
                    else
                    {
                        tools.Add(update.Tool);
                    }
                    toolId = update.Tool.ID;
                }
                if (update.PocketIdUpdate.HasValue)
                {
                    int? pocketId = update.PocketIdUpdate.Value < 0 ? (int?)null : update.PocketIdUpdate.Value;
                    DeviceDbSql.Execute(connection, "UPDATE Tools SET PocketID = @pocketId WHERE ID = @id",
                        ("@pocketId", SqlDbType.Int, pocketId), ("@id", SqlDbType.Int, toolId));
                }
                if (update.QuantityUpdate.HasValue)
                {
                    DeviceDbSql.Execute(connection, "UPDATE Tools SET Quantity = @quantity WHERE ID = @id",
                        ("@quantity", SqlDbType.Decimal, update.QuantityUpdate.Value), ("@id", SqlDbType.Int, toolId));
                }
                if (mFixLinking)
                {
                    int? pocket = new WcfToolGetter(connection).GetByPrimaryKey(toolId)?.PocketID;
                    if (pocket.HasValue)
                    {
                        tools.ClearPocketOfOtherTools(toolId, pocket.Value);
                    }
                }
                if (update.UpdateIssuedTool)
                {
                    new IssuedToolDb(connection).ReplaceForTool(toolId, update.IssuedTool);
                }
                if (update.ToolMaintenances != null)
                {
                    new ToolMaintenanceDb(connection).ReplaceForTool(toolId, update.ToolMaintenances);
                }
                if (update.ToolStatuses != null)
                {
                    new ToolStatusDb(connection).ReplaceForTool(toolId, update.ToolStatuses);
                }
                if (update.KitTools != null)
                {
                    new ToolsParentChildDb(connection).ReplaceForParent(toolId, update.KitTools);
                    kitsChanged = true;
                }
            }
            if (kitsChanged)
            {
                new ToolsParentChildDb(connection).RefreshAllTopParentIds();
            }
        }
    }
}
