using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The parameters the service sets for its devices: the single row of the ServiceParameters
    /// table. Works on the caller's connection and never closes it.
    /// </summary>
    public class ServiceParametersDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public ServiceParametersDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The stored service parameters; all members null when the service has sent none.</summary>
        public WcfServiceParameters GetServiceParameters()
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                "SELECT DeviceBanner, CardScannerConfig, IssuedToolsPastDueTimeLength, DeviceBatteryControlShutdownDelaySeconds " +
                "FROM ServiceParameters ORDER BY Id LIMIT 1"))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return new WcfServiceParameters();

                int? cardScannerConfig = DeviceDbSql.GetNullableInt(reader, "CardScannerConfig");
                return new WcfServiceParameters
                {
                    DeviceBanner = DeviceDbSql.GetString(reader, "DeviceBanner"),
                    CardScannerConfig = cardScannerConfig.HasValue ? (CardScannerConfig)cardScannerConfig.Value : (CardScannerConfig?)null,
                    IssuedToolsPastDueTimeLength = DeviceDbSql.GetNullableInt(reader, "IssuedToolsPastDueTimeLength"),
                    DeviceBatteryControlShutdownDelaySeconds = DeviceDbSql.GetNullableInt(reader, "DeviceBatteryControlShutdownDelaySeconds")
                };
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the parameters the service sent, replacing the stored row.</summary>
        public void Update(WcfServiceParameters serviceParameters)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, "DELETE FROM ServiceParameters"))
            {
                command.ExecuteNonQuery();
            }
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                "INSERT INTO ServiceParameters (Id, DeviceBanner, CardScannerConfig, IssuedToolsPastDueTimeLength, DeviceBatteryControlShutdownDelaySeconds) " +
                "VALUES (1, @banner, @cardScannerConfig, @pastDue, @shutdownDelay)"))
            {
                DeviceDbSql.Add(command, "@banner", SqlDbType.NVarChar, serviceParameters.DeviceBanner);
                DeviceDbSql.Add(command, "@cardScannerConfig", SqlDbType.Int, (int?)serviceParameters.CardScannerConfig);
                DeviceDbSql.Add(command, "@pastDue", SqlDbType.Int, serviceParameters.IssuedToolsPastDueTimeLength);
                DeviceDbSql.Add(command, "@shutdownDelay", SqlDbType.Int, serviceParameters.DeviceBatteryControlShutdownDelaySeconds);
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Minutes after which an issued tool is past due; 0 (flagging off) when not set.</summary>
        public int GetIssuedToolPastDueMinutes()
        {
            return GetServiceParameters().IssuedToolsPastDueTimeLength ?? 0;
        }
    }
}
