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
            return ToolboxSql.Read(mConnection, ReadPallet,
                SELECT_PALLET + " JOIN Pockets p ON p.ID = a.PalletPocketID WHERE p.Drawer = @drawer ORDER BY a.PalletPocketID, a.ToolPocketID",
                ("@drawer", SqlDbType.Int, drawerNumber));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools on the pallet in that pocket (its children), by tool pocket.</summary>
        public List<WcfPallet> FilterByPalletPocketId(int palletPocketId)
        {
            return ToolboxSql.Read(mConnection, ReadPallet,
                SELECT_PALLET + " WHERE a.PalletPocketID = @palletPocketId ORDER BY a.ToolPocketID",
                ("@palletPocketId", SqlDbType.Int, palletPocketId));
        }

        //---------------------------------------------------------------------------------------------
        private static WcfPallet ReadPallet(DbDataReader reader)
        {
            return new WcfPallet
            {
                PalletPocketID = ToolboxSql.GetInt(reader, "PalletPocketID"),
                ToolPocketID = ToolboxSql.GetInt(reader, "ToolPocketID"),
                LocationID = ToolboxSql.GetNullableInt(reader, "LocationID"),
            };
        }
    }
}
