using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads the security profiles of the device database. A profile (table Profiles) lists the
    /// permissions it grants in its Permissions column, as the numbers of their
    /// <see cref="Permissions"/> values separated by commas (e.g. "0,8,22"). An employee holds a
    /// profile at a location directly (Employees_Locations_Profiles) or through a group
    /// (Employees_Groups, Groups_Locations_Profiles); a profile held at a location holds at every
    /// location under it (LocationsClosure). Works on the connection it is given and never closes it.
    /// </summary>
    public class ProfileDb
    {
        /// <summary>One entry per <see cref="Permissions"/> value.</summary>
        private static readonly int PERMISSION_COUNT = Enum.GetValues(typeof(Permissions)).Cast<int>().Max() + 1;

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        /// <param name="logChanges">Taken for the shape all database classes share; profiles are only read here.</param>
        public ProfileDb(DbConnection connection, bool logChanges = true)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The permissions of no one: one false entry per <see cref="Permissions"/> value.</summary>
        public static bool[] GetDefaultPermissionsArray()
        {
            return new bool[PERMISSION_COUNT];
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Every permission the employee holds at the location, through any profile held there or at
        /// one of its ancestors, directly or through a group; indexed by the <see cref="Permissions"/>
        /// value. An unknown employee or location gives all false.
        /// </summary>
        public bool[] GetEmployeeCombinedPermissions(int employeeId, int locationId)
        {
            return ReadCombinedPermissions(mConnection, employeeId, locationId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The combined permissions of the employee at the location, or at any location when
        /// <paramref name="locationId"/> is null.
        /// </summary>
        internal static bool[] ReadCombinedPermissions(DbConnection connection, int employeeId, int? locationId)
        {
            // A location counts itself even when the closure table holds no depth-0 row for it.
            string atLocation = locationId.HasValue
                ? " AND (x.LocationID = @locationId OR x.LocationID IN (SELECT Ancestor FROM LocationsClosure WHERE Descendant = @locationId))"
                : "";
            string sql =
                @"SELECT Permissions FROM Profiles WHERE ID IN (
                      SELECT x.ProfileID FROM Employees_Locations_Profiles x
                      WHERE x.EmployeeID = @employeeId" + atLocation + @"
                      UNION
                      SELECT x.ProfileID FROM Groups_Locations_Profiles x
                      INNER JOIN Employees_Groups g ON g.GroupID = x.GroupID
                      WHERE g.EmployeeID = @employeeId" + atLocation + ")";

            bool[] permissions = GetDefaultPermissionsArray();
            using (DbCommand command = DeviceDbSql.Command(connection, sql,
                ("@employeeId", SqlDbType.Int, employeeId),
                ("@locationId", SqlDbType.Int, locationId)))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string granted = DeviceDbSql.GetString(reader, 0);
                    if (granted == null)
                        continue;
                    foreach (string item in granted.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(item, out int index) && index >= 0 && index < permissions.Length)
                            permissions[index] = true;
                    }
                }
            }
            return permissions;
        }
    }
}
