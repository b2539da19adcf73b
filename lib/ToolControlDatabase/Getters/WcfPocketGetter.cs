using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the pockets of the device database (table Pockets). Works on the connection it is given
    /// and never closes it.
    /// </summary>
    public class WcfPocketGetter
    {
        internal const string SELECT_POCKET =
            "SELECT p.ID, p.LocationID, p.Drawer, p.ROIID, p.FoamFileSNumber, p.FoamFilePartNumber, p.MasterToolID, p.Tolerance FROM Pockets p";

        private readonly DbConnection mConnection;
        private readonly DbTransaction mTransaction;
        private readonly int? mCommandTimeoutSeconds;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        /// <param name="transaction">The caller's transaction on that connection, if it has one open.</param>
        /// <param name="commandTimeoutSeconds">Timeout of each query; the provider's default when null.</param>
        public WcfPocketGetter(DbConnection connection, DbTransaction transaction = null, int? commandTimeoutSeconds = null)
        {
            mConnection = connection;
            mTransaction = transaction;
            mCommandTimeoutSeconds = commandTimeoutSeconds;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The pocket with that id, or null.</summary>
        public WcfPocket GetByPrimaryKey(int id)
        {
            return Read("WHERE p.ID = @id", ("@id", SqlDbType.Int, id)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The pocket that holds the tool (Tools.PocketID), or null when the tool has no pocket.</summary>
        public WcfPocket GetByToolId(int toolId)
        {
            return Read("WHERE p.ID = (SELECT t.PocketID FROM Tools t WHERE t.ID = @toolId)", ("@toolId", SqlDbType.Int, toolId)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The pocket of the drawer cut for the foam file item with that s-number, or null.</summary>
        public WcfPocket GetByDrawerAndSNumber(int drawer, int sNumber)
        {
            return Read("WHERE p.Drawer = @drawer AND p.FoamFileSNumber = @sNumber",
                ("@drawer", SqlDbType.Int, drawer), ("@sNumber", SqlDbType.Int, sNumber)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every pocket of the device at that location, by id.</summary>
        public List<WcfPocket> FilterByDeviceLocation(int deviceLocationId)
        {
            return Read("WHERE p.LocationID = @locationId", ("@locationId", SqlDbType.Int, deviceLocationId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The pockets of one drawer of the device at that location, by id.</summary>
        public List<WcfPocket> FilterByDrawerAndDeviceLocation(int drawer, int deviceLocationId)
        {
            return Read("WHERE p.Drawer = @drawer AND p.LocationID = @locationId",
                ("@drawer", SqlDbType.Int, drawer), ("@locationId", SqlDbType.Int, deviceLocationId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The next pocket id of the device's own range (below 100000).</summary>
        public int GetNextAvailableLocalId()
        {
            return DeviceDbSql.NextLocalId(mConnection, "Pockets");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads one pocket from a row of <see cref="SELECT_POCKET"/>.</summary>
        internal static WcfPocket ReadPocket(DbDataReader reader)
        {
            return new WcfPocket
            {
                ID = DeviceDbSql.GetInt(reader, "ID"),
                LocationID = DeviceDbSql.GetNullableInt(reader, "LocationID"),
                Drawer = DeviceDbSql.GetInt(reader, "Drawer"),
                ROIID = DeviceDbSql.GetInt(reader, "ROIID"),
                FoamFileSNumber = DeviceDbSql.GetNullableInt(reader, "FoamFileSNumber"),
                FoamFilePartNumber = DeviceDbSql.GetString(reader, "FoamFilePartNumber"),
                MasterToolID = DeviceDbSql.GetInt(reader, "MasterToolID"),
                Tolerance = DeviceDbSql.GetNullableInt(reader, "Tolerance"),
            };
        }

        //---------------------------------------------------------------------------------------------
        private List<WcfPocket> Read(string where, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            var pockets = new List<WcfPocket>();
            using (DbCommand command = Command($"{SELECT_POCKET} {where} ORDER BY p.ID", parameters))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    pockets.Add(ReadPocket(reader));
                }
            }
            return pockets;
        }

        //---------------------------------------------------------------------------------------------
        private DbCommand Command(string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            DbCommand command = DeviceDbSql.Command(mConnection, sql, parameters);
            if (mTransaction != null)
            {
                command.Transaction = mTransaction ?? command.Transaction;
            }
            if (mCommandTimeoutSeconds.HasValue)
            {
                command.CommandTimeout = mCommandTimeoutSeconds.Value;
            }
            return command;
        }
    }
}
