using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads and writes the trained signatures of the pockets (table PocketSignatures, one row per
    /// pocket) of the device at one location. Works on the connection it is given and never closes
    /// it.
    /// </summary>
    public class PocketSignaturesDb
    {
        private const string SELECT_SIGNATURE = "SELECT s.PocketID, s.TrainingType, s.Signature, s.TimeUpdated FROM PocketSignatures s";

        private readonly DbConnection mConnection;
        private readonly int mDeviceLocationId;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        /// <param name="deviceLocationId">The location of the device whose drawers are read, and under which changes are sent on.</param>
        public PocketSignaturesDb(DbConnection connection, int deviceLocationId)
        {
            mConnection = connection;
            mDeviceLocationId = deviceLocationId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The signature of the pocket, or null.</summary>
        public WcfPocketSignature GetByPocketId(int pocketId)
        {
            return DeviceDbSql.Query(mConnection, SELECT_SIGNATURE + " WHERE s.PocketID = @pocketId", ReadSignature,
                ("@pocketId", SqlDbType.Int, pocketId)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The signatures of the pockets of the drawer of the device, by pocket id.</summary>
        public List<WcfPocketSignature> GetListForDrawer(int drawerNumber)
        {
            return DeviceDbSql.Query(mConnection,
                SELECT_SIGNATURE + " JOIN Pockets p ON p.ID = s.PocketID WHERE p.Drawer = @drawer AND p.LocationID = @locationId ORDER BY p.ID",
                ReadSignature, ("@drawer", SqlDbType.Int, drawerNumber), ("@locationId", SqlDbType.Int, mDeviceLocationId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the signature of its pocket (a signature the pocket had is replaced).</summary>
        public void Add(WcfPocketSignature signature)
        {
            DeviceDbSql.Execute(mConnection,
                "INSERT OR REPLACE INTO PocketSignatures (PocketID, TrainingType, Signature, TimeUpdated) VALUES (@pocketId, @trainingType, @signature, @timeUpdated)",
                Parameters(signature));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Overwrites the signature of its pocket and records it in the pending updates, so the
        /// service receives the newly trained signature.
        /// </summary>
        public void Update(WcfPocketSignature signature)
        {
            DeviceDbSql.Execute(mConnection,
                "UPDATE PocketSignatures SET TrainingType = @trainingType, Signature = @signature, TimeUpdated = @timeUpdated WHERE PocketID = @pocketId",
                Parameters(signature));
            DeviceDbSql.QueuePendingUpdate(mConnection, PendingUpdateTypes.PocketSignaturesUpdate, signature.PocketID, mDeviceLocationId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Fills the cache with what detection needs of the pocket: the part number of its foam item
        /// and its tolerance, or the device's tolerance when the pocket has none of its own.
        /// </summary>
        public void RefreshCache(PocketDetectionCache cache, int toolDetectionTolerance)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, "SELECT FoamFilePartNumber, Tolerance FROM Pockets WHERE ID = @id",
                ("@id", SqlDbType.Int, cache.PocketID)))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    cache.PartNumber = DeviceDbSql.GetString(reader, "FoamFilePartNumber");
                    cache.Tolerance = DeviceDbSql.GetNullableInt(reader, "Tolerance") ?? toolDetectionTolerance;
                }
                else
                {
                    cache.PartNumber = null;
                    cache.Tolerance = toolDetectionTolerance;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private static WcfPocketSignature ReadSignature(DbDataReader reader)
        {
            return new WcfPocketSignature
            {
                PocketID = DeviceDbSql.GetInt(reader, "PocketID"),
                TrainingType = (PocketTrainingTypes)DeviceDbSql.GetInt(reader, "TrainingType"),
                Signature = DeviceDbSql.GetString(reader, "Signature"),
                TimeUpdated = DeviceDbSql.GetUtcDate(reader, "TimeUpdated") ?? default,
            };
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfPocketSignature signature)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@pocketId", SqlDbType.Int, signature.PocketID),
                ("@trainingType", SqlDbType.Int, (int)signature.TrainingType),
                ("@signature", SqlDbType.NVarChar, signature.Signature),
                ("@timeUpdated", SqlDbType.NVarChar, DeviceDbSql.UniversalText(signature.TimeUpdated)),
            };
        }
    }
}
