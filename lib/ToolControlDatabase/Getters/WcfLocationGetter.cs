using System;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads locations of the device database (table Locations), and a location's parent through
    /// the location tree (LocationsClosure). Works on the connection it is given and never closes it.
    /// </summary>
    public class WcfLocationGetter
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public WcfLocationGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The location with that id, or null.</summary>
        public WcfLocation GetByPrimaryKey(int id)
        {
            return ReadLocation(
                "SELECT ID, Name, LocationType, CustomerID, ContactID, Deactivated FROM Locations WHERE ID = @id",
                id);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The parent of the location (its ancestor at depth 1), or null when it has none.</summary>
        public WcfLocation GetByChildLocationId(int childLocationId)
        {
            return ReadLocation(
                @"SELECT l.ID, l.Name, l.LocationType, l.CustomerID, l.ContactID, l.Deactivated FROM Locations l
                  INNER JOIN LocationsClosure c ON c.Ancestor = l.ID
                  WHERE c.Descendant = @id AND c.Depth = 1
                  LIMIT 1",
                childLocationId);
        }

        //---------------------------------------------------------------------------------------------
        private WcfLocation ReadLocation(string sql, int id)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, sql, ("@id", SqlDbType.Int, id)))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return null;
                return new WcfLocation((LocationTypes)(DeviceDbSql.GetNullableInt(reader, 2) ?? 0))
                {
                    Id = Convert.ToInt32(reader.GetValue(0)),
                    Name = DeviceDbSql.GetString(reader, 1),
                    CustomerId = DeviceDbSql.GetString(reader, 3),
                    ContactId = DeviceDbSql.GetNullableInt(reader, 4),
                    Deactivated = DeviceDbSql.GetBool(reader, 5)
                };
            }
        }
    }
}
