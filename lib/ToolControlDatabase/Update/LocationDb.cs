using System.Data;
using System.Data.Common;
using Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes the locations of the device database (table Locations). Where a location sits in the
    /// tree is kept by <see cref="LocationTreeDb"/>; a location sent with its parent is placed
    /// there too. Works on the connection it is given and never closes it.
    /// </summary>
    public class LocationDb
    {
        private readonly DbConnection mConnection;
        private readonly bool mLogChanges;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        /// <param name="logChanges">True to write each added or updated location to the program log.</param>
        public LocationDb(DbConnection connection, bool logChanges = true)
        {
            mConnection = connection;
            mLogChanges = logChanges;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the location under its own id, or overwrites the one of that id (a sync writes the service's copy).</summary>
        public void Add(WcfLocation location)
        {
            DeviceDbSql.Execute(mConnection,
                @"INSERT OR REPLACE INTO Locations (ID, Name, LocationType, CustomerID, ContactID, Deactivated)
                  VALUES (@id, @name, @locationType, @customerId, @contactId, @deactivated)",
                Parameters(location));
            if (location.ParentId.HasValue)
                new LocationTreeDb(mConnection).Place(location.Id, location.ParentId.Value);
            if (mLogChanges)
                Log.Write($"Location {location.Id} ({location.Name}) added");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Overwrites the location of that id.</summary>
        public void Update(WcfLocation location)
        {
            DeviceDbSql.Execute(mConnection,
                @"UPDATE Locations SET Name = @name, LocationType = @locationType, CustomerID = @customerId,
                  ContactID = @contactId, Deactivated = @deactivated
                  WHERE ID = @id",
                Parameters(location));
            if (mLogChanges)
                Log.Write($"Location {location.Id} ({location.Name}) updated");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The id after the highest local location id (below the service range); 1 when there is none.</summary>
        public int GetNextAvailableId()
        {
            return DeviceDbSql.NextLocalId(mConnection, "Locations");
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfLocation location)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@id", SqlDbType.Int, location.Id),
                ("@name", SqlDbType.NVarChar, location.Name),
                ("@locationType", SqlDbType.Int, (int)location.LocationType),
                ("@customerId", SqlDbType.NVarChar, location.CustomerId),
                ("@contactId", SqlDbType.Int, location.ContactId),
                ("@deactivated", SqlDbType.Bit, location.Deactivated ? 1 : 0)
            };
        }
    }
}
