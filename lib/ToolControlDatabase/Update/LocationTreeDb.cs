using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The location tree of the device database, kept as a closure table: LocationsClosure holds a
    /// row (Ancestor, Descendant, Depth) for every location and each of its ancestors, the location
    /// itself at depth 0 and its parent at depth 1. Works on the connection it is given and never
    /// closes it.
    /// </summary>
    public class LocationTreeDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public LocationTreeDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The ids of every location under the location, at any depth, parents before their children.</summary>
        public List<int> GetListOfChildrenIds(int locationId)
        {
            return DeviceDbSql.ReadIds(mConnection,
                "SELECT Descendant FROM LocationsClosure WHERE Ancestor = @locationId AND Depth > 0 GROUP BY Descendant ORDER BY MIN(Depth), Descendant",
                ("@locationId", SqlDbType.Int, locationId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The nearest ancestor of the location that is an administrative location
        /// (<see cref="LocationTypes.Admin"/>); without one, the location's parent; without a parent,
        /// the location itself.
        /// </summary>
        public int GetAdminAncestorId(int locationId)
        {
            int? adminId = DeviceDbSql.ReadScalarInt(mConnection,
                @"SELECT c.Ancestor FROM LocationsClosure c
                  INNER JOIN Locations l ON l.ID = c.Ancestor
                  WHERE c.Descendant = @locationId AND c.Depth > 0 AND l.LocationType = @admin
                  ORDER BY c.Depth LIMIT 1",
                ("@locationId", SqlDbType.Int, locationId),
                ("@admin", SqlDbType.Int, (int)LocationTypes.Admin));
            if (adminId.HasValue)
                return adminId.Value;

            int? parentId = DeviceDbSql.ReadScalarInt(mConnection,
                "SELECT Ancestor FROM LocationsClosure WHERE Descendant = @locationId AND Depth = 1 LIMIT 1",
                ("@locationId", SqlDbType.Int, locationId));
            return parentId ?? locationId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>True when location Id2 is location Id1 or lies anywhere under it.</summary>
        public bool IsDescendant(WcfIdRelation relation)
        {
            if (relation.Id1 == relation.Id2)
                return true;
            return DeviceDbSql.ReadScalarInt(mConnection,
                "SELECT 1 FROM LocationsClosure WHERE Ancestor = @ancestor AND Descendant = @descendant LIMIT 1",
                ("@ancestor", SqlDbType.Int, relation.Id1),
                ("@descendant", SqlDbType.Int, relation.Id2)).HasValue;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>True when the employee holds the permission at the location (see <see cref="ProfileDb"/>).</summary>
        public bool PermissionCheck(int employeeId, int locationId, Permissions permission)
        {
            return ProfileDb.ReadCombinedPermissions(mConnection, employeeId, locationId)[(int)permission];
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>True when the employee holds the permission at any location of the tree.</summary>
        public bool PermissionCheck(int employeeId, Permissions permission)
        {
            return ProfileDb.ReadCombinedPermissions(mConnection, employeeId, null)[(int)permission];
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Places the location under the parent: its own row, a row for the parent and one for each
        /// ancestor the tree holds of the parent; rows placing it elsewhere go.
        /// </summary>
        public void Place(int locationId, int parentId)
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM LocationsClosure WHERE Descendant = @locationId", ("@locationId", SqlDbType.Int, locationId));
            DeviceDbSql.Execute(mConnection,
                @"INSERT INTO LocationsClosure (Ancestor, Descendant, Depth)
                  SELECT @locationId, @locationId, 0 UNION ALL SELECT @parentId, @locationId, 1
                  UNION ALL SELECT Ancestor, @locationId, Depth + 1 FROM LocationsClosure WHERE Descendant = @parentId AND Depth > 0",
                ("@locationId", SqlDbType.Int, locationId),
                ("@parentId", SqlDbType.Int, parentId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Moves a location to a new id within the tree: every closure row naming the old id, as
        /// ancestor or as descendant, names the new id instead. The Locations row is not touched.
        /// </summary>
        public void RemapSubTree(int oldLocationId, int newLocationId)
        {
            DeviceDbSql.Execute(mConnection, "UPDATE LocationsClosure SET Ancestor = @newLocationId WHERE Ancestor = @oldLocationId",
                ("@newLocationId", SqlDbType.Int, newLocationId),
                ("@oldLocationId", SqlDbType.Int, oldLocationId));
            DeviceDbSql.Execute(mConnection, "UPDATE LocationsClosure SET Descendant = @newLocationId WHERE Descendant = @oldLocationId",
                ("@newLocationId", SqlDbType.Int, newLocationId),
                ("@oldLocationId", SqlDbType.Int, oldLocationId));
        }
    }
}
