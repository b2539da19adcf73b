using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes the pallet relations of the device database (table Pallets). Works on the connection it
    /// is given and never closes it.
    /// </summary>
    public class PalletsDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public PalletsDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the relation; the same pallet and tool pocket pair is kept once.</summary>
        public void Add(WcfPallet pallet)
        {
            (string, SqlDbType, object)[] parameters =
            {
                ("@palletPocketId", SqlDbType.Int, pallet.PalletPocketID),
                ("@toolPocketId", SqlDbType.Int, pallet.ToolPocketID),
                ("@locationId", SqlDbType.Int, pallet.LocationID),
            };
            DeviceDbSql.Execute(mConnection, "DELETE FROM Pallets WHERE PalletPocketID = @palletPocketId AND ToolPocketID = @toolPocketId", parameters);
            DeviceDbSql.Execute(mConnection, "INSERT INTO Pallets (PalletPocketID, ToolPocketID, LocationID) VALUES (@palletPocketId, @toolPocketId, @locationId)", parameters);
        }
    }
}
