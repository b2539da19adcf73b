using System;
using System.Data;
using System.Data.Common;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes devices to the Devices table. The instance methods work on the caller's connection and
    /// never close it.
    /// </summary>
    public class DeviceDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public DeviceDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the device; a device already stored under that serial number is replaced.</summary>
        public void Add(WcfDevice device)
        {
            Write("INSERT OR REPLACE INTO Devices (SerialNumber, InventoryLocationID, ToolID, Locked, LastConnect, DetectionTolerance, PcInformation, OsInformation, HwInformation) " +
                  "VALUES (@serialNumber, @inventoryLocationId, @toolId, @locked, @lastConnect, @detectionTolerance, @pcInformation, @osInformation, @hwInformation)", device);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Rewrites the stored device with that serial number; nothing happens when there is none.</summary>
        public void Update(WcfDevice device)
        {
            Write("UPDATE Devices SET InventoryLocationID = @inventoryLocationId, ToolID = @toolId, Locked = @locked, LastConnect = @lastConnect, " +
                  "DetectionTolerance = @detectionTolerance, PcInformation = @pcInformation, OsInformation = @osInformation, HwInformation = @hwInformation " +
                  "WHERE SerialNumber = @serialNumber", device);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Records what the device runs on: each delegate given (null ones are skipped) is asked for its
        /// text, and when any text differs from the device's, the device and its row are updated and a
        /// DeviceActivation pending update is queued so the service gets the new record. Opens its own
        /// connection. Failures are logged and not thrown, since start-up goes on without this.
        /// </summary>
        public static void UpdateEquipmentInformation(DbConnectionStringBuilder connectionString, WcfDevice device,
            Func<string> getPcInformation, Func<string> getOsInformation, Func<string> getHwInformation = null)
        {
            try
            {
                if (device == null || connectionString == null)
                {
                    Log.Write(Log.Type.Warning, "No device or database to record equipment information for");
                    return;
                }

                string pcInformation = getPcInformation != null ? Ask(getPcInformation) : device.PcInformation;
                string osInformation = getOsInformation != null ? Ask(getOsInformation) : device.OsInformation;
                string hwInformation = getHwInformation != null ? Ask(getHwInformation) : device.HwInformation;

                if (pcInformation == device.PcInformation && osInformation == device.OsInformation && hwInformation == device.HwInformation)
                    return;

                Log.Write($"Equipment information of {device.SerialNumber}: PC '{pcInformation}', OS '{osInformation}', hardware '{hwInformation}'");
                device.PcInformation = pcInformation;
                device.OsInformation = osInformation;
                device.HwInformation = hwInformation;

                using (DbConnection connection = DalFactory.GetDbConnection(connectionString))
                {
                    connection.Open();
                    using (DbCommand command = DeviceDbSql.Command(connection,
                        "UPDATE Devices SET PcInformation = @pcInformation, OsInformation = @osInformation, HwInformation = @hwInformation WHERE SerialNumber = @serialNumber"))
                    {
                        DeviceDbSql.Add(command, "@pcInformation", SqlDbType.NVarChar, pcInformation);
                        DeviceDbSql.Add(command, "@osInformation", SqlDbType.NVarChar, osInformation);
                        DeviceDbSql.Add(command, "@hwInformation", SqlDbType.NVarChar, hwInformation);
                        DeviceDbSql.Add(command, "@serialNumber", SqlDbType.NVarChar, device.SerialNumber);
                        if (command.ExecuteNonQuery() == 0)
                        {
                            Log.Write(Log.Type.Warning, $"No device row for {device.SerialNumber}, equipment information not stored");
                            return;
                        }
                    }

                    new PendingUpdateDb(connection).UpdateForDevice(new WcfPendingUpdate
                    {
                        TimeUpdated = DateTime.UtcNow,
                        LocationId = device.InventoryLocationId,
                        UpdateType = PendingUpdateTypes.DeviceActivation
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Error, $"Failed to record equipment information: {ex}");
            }
        }

        //---------------------------------------------------------------------------------------------
        private static string Ask(Func<string> getInformation)
        {
            try
            {
                return getInformation();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return null;
            }
        }

        //---------------------------------------------------------------------------------------------
        private void Write(string sql, WcfDevice device)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, sql))
            {
                DeviceDbSql.Add(command, "@serialNumber", SqlDbType.NVarChar, device.SerialNumber);
                DeviceDbSql.Add(command, "@inventoryLocationId", SqlDbType.Int, device.InventoryLocationId);
                DeviceDbSql.Add(command, "@toolId", SqlDbType.Int, device.ToolId);
                DeviceDbSql.Add(command, "@locked", SqlDbType.Bit, device.Locked);
                DeviceDbSql.Add(command, "@lastConnect", SqlDbType.DateTime, device.LastConnect);
                DeviceDbSql.Add(command, "@detectionTolerance", SqlDbType.Int, device.DetectionTolerance);
                DeviceDbSql.Add(command, "@pcInformation", SqlDbType.NVarChar, device.PcInformation);
                DeviceDbSql.Add(command, "@osInformation", SqlDbType.NVarChar, device.OsInformation);
                DeviceDbSql.Add(command, "@hwInformation", SqlDbType.NVarChar, device.HwInformation);
                command.ExecuteNonQuery();
            }
        }
    }
}
