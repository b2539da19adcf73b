using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads location configs from the Configs table, and works out the config that applies to a
    /// location through the location tree (LocationsClosure). Works on the caller's connection, in the
    /// caller's transaction when one is given; the connection is never closed here.
    /// </summary>
    public class WcfConfigGetter
    {
        private const string SELECT_COLUMNS =
            "SELECT c.LocationID AS LocationID, c.Language AS Language, c.AudioAlertLevel AS AudioAlertLevel, c.IssuedToolLockOut AS IssuedToolLockOut, " +
            "c.ArchiveImageQuality AS ArchiveImageQuality, c.ImageStorageOptions AS ImageStorageOptions, c.ReturnOthersToolPrompt AS ReturnOthersToolPrompt, " +
            "c.CompleteDrawerOpenForce AS CompleteDrawerOpenForce, c.CompleteCribSessionOnBadgeScan AS CompleteCribSessionOnBadgeScan, " +
            "c.CribSessionTimeoutSeconds AS CribSessionTimeoutSeconds, c.PortalSessionTimeoutSeconds AS PortalSessionTimeoutSeconds, " +
            "c.LogOutAlertWarning AS LogOutAlertWarning FROM Configs c";

        private readonly DbConnection mConnection;
        private readonly DbTransaction mTransaction;
        private readonly int? mCommandTimeoutSeconds;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection of the caller.</param>
        /// <param name="transaction">The caller's transaction on that connection, if it has one open.</param>
        /// <param name="commandTimeoutSeconds">Timeout of each query; the provider's default when null.</param>
        public WcfConfigGetter(DbConnection connection, DbTransaction transaction = null, int? commandTimeoutSeconds = null)
        {
            mConnection = connection;
            mTransaction = transaction;
            mCommandTimeoutSeconds = commandTimeoutSeconds;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The config stored for exactly that location, or null.</summary>
        public WcfConfig GetByPrimaryKey(int locationId)
        {
            return GetFirst(SELECT_COLUMNS + " WHERE c.LocationID = @locationId", locationId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The config a device at that location runs with: the one stored for the location, else the
        /// one of its nearest ancestor that has one, else <see cref="WcfConfig.GetDefault"/> for the
        /// location. Never null.
        /// </summary>
        public WcfConfig GetAppliedConfigForLocationId(int locationId)
        {
            return GetByPrimaryKey(locationId)
                   ?? GetFirst(SELECT_COLUMNS + " JOIN LocationsClosure lc ON lc.Ancestor = c.LocationID WHERE lc.Descendant = @locationId ORDER BY lc.Depth", locationId)
                   ?? WcfConfig.GetDefault(locationId);
        }

        //---------------------------------------------------------------------------------------------
        private WcfConfig GetFirst(string sql, int locationId)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, sql + " LIMIT 1"))
            {
                command.Transaction = mTransaction ?? command.Transaction;
                if (mCommandTimeoutSeconds.HasValue)
                    command.CommandTimeout = mCommandTimeoutSeconds.Value;
                DeviceDbSql.Add(command, "@locationId", SqlDbType.Int, locationId);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? Read(reader) : null;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A stored config; a column left null keeps the default config's value.</summary>
        private static WcfConfig Read(DbDataReader reader)
        {
            WcfConfig config = WcfConfig.GetDefault(DeviceDbSql.GetNullableInt(reader, "LocationID").Value);

            int? language = DeviceDbSql.GetNullableInt(reader, "Language");
            if (language.HasValue)
                config.Language = (Languages)language.Value;
            int? audioAlertLevel = DeviceDbSql.GetNullableInt(reader, "AudioAlertLevel");
            if (audioAlertLevel.HasValue)
                config.AudioAlertLevel = (AudioAlertLevel)audioAlertLevel.Value;
            int? issuedToolLockOut = DeviceDbSql.GetNullableInt(reader, "IssuedToolLockOut");
            if (issuedToolLockOut.HasValue)
                config.IssuedToolLockOut = (IssuedToolLockOutMode)issuedToolLockOut.Value;
            int? imageStorageOptions = DeviceDbSql.GetNullableInt(reader, "ImageStorageOptions");
            if (imageStorageOptions.HasValue)
                config.ImageStorage = (ImageStorageOptions)imageStorageOptions.Value;
            int? logOutAlertWarning = DeviceDbSql.GetNullableInt(reader, "LogOutAlertWarning");
            if (logOutAlertWarning.HasValue)
                config.LogOutAlertWarning = (ConditionState)logOutAlertWarning.Value;

            config.ArchiveImageQuality = DeviceDbSql.GetNullableInt(reader, "ArchiveImageQuality") ?? config.ArchiveImageQuality;
            config.ReturnOthersToolPrompt = DeviceDbSql.GetNullableBool(reader, "ReturnOthersToolPrompt") ?? config.ReturnOthersToolPrompt;
            config.CompleteDrawerOpenForce = DeviceDbSql.GetNullableBool(reader, "CompleteDrawerOpenForce") ?? config.CompleteDrawerOpenForce;
            config.CompleteCribSessionOnBadgeScan = DeviceDbSql.GetNullableBool(reader, "CompleteCribSessionOnBadgeScan") ?? config.CompleteCribSessionOnBadgeScan;
            config.CribSessionTimeoutSeconds = DeviceDbSql.GetNullableInt(reader, "CribSessionTimeoutSeconds") ?? config.CribSessionTimeoutSeconds;
            config.PortalSessionTimeoutSeconds = DeviceDbSql.GetNullableInt(reader, "PortalSessionTimeoutSeconds") ?? config.PortalSessionTimeoutSeconds;
            return config;
        }
    }
}
