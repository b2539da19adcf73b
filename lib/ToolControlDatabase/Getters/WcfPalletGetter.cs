using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the pallet relations of the device database (table Pallets). Works on the connection it
    /// is given and never closes it.
    /// </summary>
    public class WcfPalletGetter
    {
        internal const string SELECT_PALLET = "SELECT a.PalletPocketID, a.ToolPocketID, a.LocationID FROM Pallets a";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public WcfPalletGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The relations whose pallet pocket is in the drawer, by pallet pocket then tool pocket.</summary>
        public List<WcfPallet> FilterByDrawerNumber(int drawerNumber)
        {
            return DeviceDbSql.Query(mConnection,
                SELECT_PALLET + " JOIN Pockets p ON p.ID = a.PalletPocketID WHERE p.Drawer = @drawer ORDER BY a.PalletPocketID, a.ToolPocketID",
                ReadPallet, ("@drawer", SqlDbType.Int, drawerNumber));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools on the pallet in that pocket (its children), by tool pocket.</summary>
        public List<WcfPallet> FilterByPalletPocketId(int palletPocketId)
        {
            return DeviceDbSql.Query(mConnection,
                SELECT_PALLET + " WHERE a.PalletPocketID = @palletPocketId ORDER BY a.ToolPocketID",
                ReadPallet, ("@palletPocketId", SqlDbType.Int, palletPocketId));
        }

        //---------------------------------------------------------------------------------------------
        private static WcfPallet ReadPallet(DbDataReader reader)
        {
            return new WcfPallet
            {
                PalletPocketID = DeviceDbSql.GetInt(reader, "PalletPocketID"),
                ToolPocketID = DeviceDbSql.GetInt(reader, "ToolPocketID"),
                LocationID = DeviceDbSql.GetNullableInt(reader, "LocationID"),
            };
        }
    }
}
