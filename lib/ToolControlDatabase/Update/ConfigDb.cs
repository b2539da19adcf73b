using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes location configs to the Configs table (one row per location id). Works on the
    /// caller's connection and never closes it.
    /// </summary>
    public class ConfigDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public ConfigDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the config under its location id; a config already stored there is replaced.</summary>
        public void Add(WcfConfig config)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                "INSERT OR REPLACE INTO Configs (LocationID, Language, AudioAlertLevel, IssuedToolLockOut, ArchiveImageQuality, ImageStorageOptions, " +
                "ReturnOthersToolPrompt, CompleteDrawerOpenForce, CompleteCribSessionOnBadgeScan, CribSessionTimeoutSeconds, PortalSessionTimeoutSeconds, LogOutAlertWarning) " +
                "VALUES (@locationId, @language, @audioAlertLevel, @issuedToolLockOut, @archiveImageQuality, @imageStorageOptions, " +
                "@returnOthersToolPrompt, @completeDrawerOpenForce, @completeCribSessionOnBadgeScan, @cribSessionTimeoutSeconds, @portalSessionTimeoutSeconds, @logOutAlertWarning)"))
            {
                DeviceDbSql.Add(command, "@locationId", SqlDbType.Int, config.LocationId);
                DeviceDbSql.Add(command, "@language", SqlDbType.Int, config.Language);
                DeviceDbSql.Add(command, "@audioAlertLevel", SqlDbType.Int, config.AudioAlertLevel);
                DeviceDbSql.Add(command, "@issuedToolLockOut", SqlDbType.Int, config.IssuedToolLockOut);
                DeviceDbSql.Add(command, "@archiveImageQuality", SqlDbType.Int, config.ArchiveImageQuality);
                DeviceDbSql.Add(command, "@imageStorageOptions", SqlDbType.Int, config.ImageStorage);
                DeviceDbSql.Add(command, "@returnOthersToolPrompt", SqlDbType.Bit, config.ReturnOthersToolPrompt);
                DeviceDbSql.Add(command, "@completeDrawerOpenForce", SqlDbType.Bit, config.CompleteDrawerOpenForce);
                DeviceDbSql.Add(command, "@completeCribSessionOnBadgeScan", SqlDbType.Bit, config.CompleteCribSessionOnBadgeScan);
                DeviceDbSql.Add(command, "@cribSessionTimeoutSeconds", SqlDbType.Int, config.CribSessionTimeoutSeconds);
                DeviceDbSql.Add(command, "@portalSessionTimeoutSeconds", SqlDbType.Int, config.PortalSessionTimeoutSeconds);
                DeviceDbSql.Add(command, "@logOutAlertWarning", SqlDbType.Int, config.LogOutAlertWarning);
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes the config stored for that location, if any.</summary>
        public void Delete(int locationId)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, "DELETE FROM Configs WHERE LocationID = @locationId"))
            {
                DeviceDbSql.Add(command, "@locationId", SqlDbType.Int, locationId);
                command.ExecuteNonQuery();
            }
        }
    }
}
