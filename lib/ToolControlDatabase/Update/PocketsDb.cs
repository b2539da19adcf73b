using System.Data;
using System.Data.Common;
using Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes the pockets of the device database (table Pockets). Works on the connection it is
    /// given and never closes it.
    /// </summary>
    public class PocketsDb
    {
        private readonly DbConnection mConnection;
        private readonly bool mLogChanges;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        /// <param name="logChanges">True to write each added, updated or deleted pocket to the program log.</param>
        public PocketsDb(DbConnection connection, bool logChanges)
        {
            mConnection = connection;
            mLogChanges = logChanges;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the pocket under its own id (a row of that id is replaced).</summary>
        public void Add(WcfPocket pocket)
        {
            DeviceDbSql.Execute(mConnection,
                @"INSERT OR REPLACE INTO Pockets (ID, LocationID, Drawer, ROIID, FoamFileSNumber, FoamFilePartNumber, MasterToolID, Tolerance)
                  VALUES (@id, @locationId, @drawer, @roiId, @sNumber, @partNumber, @masterToolId, @tolerance)",
                Parameters(pocket));
            if (mLogChanges)
            {
                Log.Write("Pocket added: " + pocket.LogInfo());
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Overwrites the pocket of that id; false when there is none.</summary>
        internal bool Update(WcfPocket pocket)
        {
            int rows = DeviceDbSql.Execute(mConnection,
                @"UPDATE Pockets SET LocationID = @locationId, Drawer = @drawer, ROIID = @roiId, FoamFileSNumber = @sNumber,
                  FoamFilePartNumber = @partNumber, MasterToolID = @masterToolId, Tolerance = @tolerance
                  WHERE ID = @id",
                Parameters(pocket));
            if (mLogChanges)
            {
                Log.Write("Pocket updated: " + pocket.LogInfo());
            }
            return rows > 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Removes the pocket with everything that only belongs to it: its signature, its region and
        /// the pallet relations it is part of.
        /// </summary>
        internal void Delete(WcfPocket pocket)
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM PocketSignatures WHERE PocketID = @id", ("@id", SqlDbType.Int, pocket.ID));
            DeviceDbSql.Execute(mConnection, "DELETE FROM Pallets WHERE PalletPocketID = @id OR ToolPocketID = @id", ("@id", SqlDbType.Int, pocket.ID));
            DeviceDbSql.Execute(mConnection, "DELETE FROM Pockets WHERE ID = @id", ("@id", SqlDbType.Int, pocket.ID));
            DeviceDbSql.Execute(mConnection, "DELETE FROM ROIs WHERE ID = @roiId AND NOT EXISTS (SELECT 1 FROM Pockets WHERE ROIID = @roiId)",
                ("@roiId", SqlDbType.Int, pocket.ROIID));
            if (mLogChanges)
            {
                Log.Write("Pocket deleted: " + pocket.LogInfo());
            }
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfPocket pocket)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@id", SqlDbType.Int, pocket.ID),
                ("@locationId", SqlDbType.Int, pocket.LocationID),
                ("@drawer", SqlDbType.Int, pocket.Drawer),
                ("@roiId", SqlDbType.Int, pocket.ROIID),
                ("@sNumber", SqlDbType.Int, pocket.FoamFileSNumber),
                ("@partNumber", SqlDbType.NVarChar, pocket.FoamFilePartNumber),
                ("@masterToolId", SqlDbType.Int, pocket.MasterToolID),
                ("@tolerance", SqlDbType.Int, pocket.Tolerance),
            };
        }
    }
}
