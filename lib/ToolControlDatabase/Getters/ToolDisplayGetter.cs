using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads tool lines (<see cref="ToolDisplay"/>). Made with a connection, it reads through it
    /// and leaves it open; made without one, only <see cref="FilterByPrimaryKeys"/> can be used,
    /// which opens its own. The look-ups come from the given cache, or from one read on first use.
    /// </summary>
    public class ToolDisplayGetter
    {
        private readonly DbConnection mConnection;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        private ToolDisplayCache mCache;

        //---------------------------------------------------------------------------------------------
        /// <summary>A getter for <see cref="FilterByPrimaryKeys"/> only.</summary>
        public ToolDisplayGetter()
        {
        }

        //---------------------------------------------------------------------------------------------
        public ToolDisplayGetter(DbConnection connection, IUserDefinedFieldCacheProvider udfCache)
            : this(connection, null, udfCache)
        {
        }

        //---------------------------------------------------------------------------------------------
        public ToolDisplayGetter(DbConnection connection, ToolDisplayCache cache, IUserDefinedFieldCacheProvider udfCache)
        {
            mConnection = connection;
            mCache = cache;
            mUdfCache = udfCache;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tool of that ID, or null.</summary>
        public ToolDisplay GetByPrimaryKey(int id)
        {
            return Load(mConnection, "WHERE t.ID = @id", ("@id", SqlDbType.Int, id)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The tool of that ID at that device location; when there is none, null if
        /// <paramref name="missingToolIsNotAnException"/>, else a NotFound ToolControlException.
        /// </summary>
        public ToolDisplay GetByToolIdAndLocationId(int toolId, int locationId, bool missingToolIsNotAnException)
        {
            ToolDisplay tool = Load(mConnection, "WHERE t.ID = @id AND t.DeviceLocationID = @locationId",
                ("@id", SqlDbType.Int, toolId), ("@locationId", SqlDbType.Int, locationId)).FirstOrDefault();
            if (tool == null && !missingToolIsNotAnException)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.NotFound, ConditionLocations.Other,
                    $"tool {toolId} at location {locationId}"));
            }
            return tool;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The active tools in the pockets of that drawer.</summary>
        public List<ToolDisplay> FilterByDrawerNumber(int drawerNumber)
        {
            return Load(mConnection, "JOIN Pockets p ON p.ID = t.PocketID WHERE p.Drawer = @drawer AND t.Deactivated = 0 ORDER BY t.ID",
                ("@drawer", SqlDbType.Int, drawerNumber));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools at that device location (deactivated ones only when asked for).</summary>
        public List<ToolDisplay> FilterByLocationId(int locationId, bool includeDeactivated = false)
        {
            return Load(mConnection, "WHERE t.DeviceLocationID = @locationId AND (t.Deactivated = 0 OR @includeDeactivated = 1) ORDER BY t.ID",
                ("@locationId", SqlDbType.Int, locationId), ("@includeDeactivated", SqlDbType.Bit, includeDeactivated));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools of that master tool at that device location (deactivated ones only when asked for).</summary>
        public List<ToolDisplay> FilterByMasterToolIdAndLocationId(int masterToolId, int locationId, bool includeDeactivated)
        {
            return Load(mConnection, "WHERE t.MasterToolID = @masterToolId AND t.DeviceLocationID = @locationId AND (t.Deactivated = 0 OR @includeDeactivated = 1) ORDER BY t.ID",
                ("@masterToolId", SqlDbType.Int, masterToolId), ("@locationId", SqlDbType.Int, locationId),
                ("@includeDeactivated", SqlDbType.Bit, includeDeactivated));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools of those IDs, read through a connection of its own to that database.</summary>
        public List<ToolDisplay> FilterByPrimaryKeys(DbConnectionStringBuilder connectionString, IEnumerable<int> ids)
        {
            List<int> idList = ids.Distinct().ToList();
            if (idList.Count == 0)
            {
                return new List<ToolDisplay>();
            }
            using (DbConnection connection = DalFactory.GetDbConnection(connectionString))
            {
                connection.Open();
                var parameters = idList.Select((id, i) => ("@id" + i, SqlDbType.Int, (object)id)).ToArray();
                return Load(connection, $"WHERE t.ID IN ({string.Join(", ", parameters.Select(p => p.Item1))}) ORDER BY t.ID", parameters);
            }
        }

        //---------------------------------------------------------------------------------------------
        private List<ToolDisplay> Load(DbConnection connection, string toolFilter, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            if (mCache == null)
            {
                mCache = new ToolDisplayCache(connection, mUdfCache);
            }
            var getter = new WcfToolGetter(connection);
            var displays = new List<ToolDisplay>();
            foreach (WcfToolDisplay data in ToolDisplayLoader.Load(connection, toolFilter, parameters))
            {
                mCache.LoadLocation(connection, data.Tool.HomeLocationID);
                displays.Add(new ToolDisplay(data, mCache)
                {
                    KitParent = data.Tool.ParentToolID.HasValue ? getter.GetByPrimaryKey(data.Tool.ParentToolID.Value) : null,
                });
            }
            return displays;
        }
    }
}
