using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads devices from the Devices table on the caller's connection, in the caller's transaction
    /// when one is given; the connection is never closed here.
    /// </summary>
    public class WcfDeviceGetter
    {
        private const string SELECT_COLUMNS =
            "SELECT SerialNumber, InventoryLocationID, ToolID, Locked, LastConnect, DetectionTolerance, PcInformation, OsInformation, HwInformation FROM Devices";

        private readonly DbConnection mConnection;
        private readonly DbTransaction mTransaction;
        private readonly int? mCommandTimeoutSeconds;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection of the caller.</param>
        /// <param name="transaction">The caller's transaction on that connection, if it has one open.</param>
        /// <param name="commandTimeoutSeconds">Timeout of each query; the provider's default when null.</param>
        public WcfDeviceGetter(DbConnection connection, DbTransaction transaction = null, int? commandTimeoutSeconds = null)
        {
            mConnection = connection;
            mTransaction = transaction;
            mCommandTimeoutSeconds = commandTimeoutSeconds;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The device with that serial number, or null.</summary>
        public WcfDevice GetByPrimaryKey(string serialNumber)
        {
            return GetFirst(" WHERE SerialNumber = @serialNumber", "@serialNumber", SqlDbType.NVarChar, serialNumber);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The device inventoried as that location, or null.</summary>
        public WcfDevice GetByInventoryLocationId(int locationId)
        {
            return GetFirst(" WHERE InventoryLocationID = @locationId ORDER BY SerialNumber", "@locationId", SqlDbType.Int, locationId);
        }

        //---------------------------------------------------------------------------------------------
        private WcfDevice GetFirst(string where, string parameterName, SqlDbType type, object value)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, SELECT_COLUMNS + where + " LIMIT 1"))
            {
                command.Transaction = mTransaction ?? command.Transaction;
                if (mCommandTimeoutSeconds.HasValue)
                    command.CommandTimeout = mCommandTimeoutSeconds.Value;
                DeviceDbSql.Add(command, parameterName, type, value);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? Read(reader) : null;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private static WcfDevice Read(DbDataReader reader)
        {
            return new WcfDevice
            {
                SerialNumber = DeviceDbSql.GetString(reader, "SerialNumber"),
                InventoryLocationId = DeviceDbSql.GetNullableInt(reader, "InventoryLocationID") ?? -1,
                ToolId = DeviceDbSql.GetNullableInt(reader, "ToolID"),
                Locked = DeviceDbSql.GetNullableBool(reader, "Locked") ?? false,
                LastConnect = DeviceDbSql.GetDateAsStored(reader, "LastConnect"),
                DetectionTolerance = DeviceDbSql.GetNullableInt(reader, "DetectionTolerance") ?? 0,
                PcInformation = DeviceDbSql.GetString(reader, "PcInformation"),
                OsInformation = DeviceDbSql.GetString(reader, "OsInformation"),
                HwInformation = DeviceDbSql.GetString(reader, "HwInformation")
            };
        }
    }
}
