using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Common;
using ToolControlDatabase.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The device's own parameters: the DeviceParameters table, one row per
    /// <see cref="ParameterNamesDevice"/> with a text, date, number, decimal and yes/no slot. Works on
    /// the caller's connection and never closes it.
    /// </summary>
    public class DeviceParametersDb
    {
        /// <summary>Lock and unlock delay used when none is stored (the start-up fallback values).</summary>
        private const int DEFAULT_DELAY_COUNT = 5000;
        /// <summary>RFID scan time used when none is stored: 8 s, within the valid 6 to 20 s.</summary>
        private const int DEFAULT_RFID_READ_TIME_MSECS = 8000;
        private const int MIN_RFID_READ_TIME_MSECS = 6000;
        private const int MAX_RFID_READ_TIME_MSECS = 20000;
        /// <summary>The port read when none is stored.</summary>
        private const int NO_SERVICE_PORT = -1;

        private const string SELECT_COLUMNS = "SELECT ParameterId, StringValue, DateTimeValue, IntValue, DoubleValue, BoolValue FROM DeviceParameters";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public DeviceParametersDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Makes sure the rows the device runs on exist and hold usable values, so that
        /// <see cref="GetDeviceParameters"/> reads no gaps: a missing running status becomes a proper
        /// shutdown of now, a missing lock state becomes locked, missing or negative lock and unlock
        /// delays become 5000, and an RFID scan time that is missing or outside 6 to 20 s becomes 8 s.
        /// Nothing is queued for the service.
        /// </summary>
        public void ValidateDeviceParameters()
        {
            WcfParameter status = Get(ParameterNamesDevice.ShutdownAndLatestStatus);
            if (status.DateTimeValue == null || status.BoolValue == null)
            {
                Log.Write(Log.Type.Warning, "Device parameter ShutdownAndLatestStatus incomplete, setting a proper shutdown");
                UpdateSingleParameter(ParameterNamesDevice.ShutdownAndLatestStatus, status.StringValue, status.DateTimeValue ?? DateTime.UtcNow,
                    status.IntValue, status.DoubleValue, status.BoolValue ?? true, false);
            }

            WcfParameter locked = Get(ParameterNamesDevice.Locked);
            if (ReadLocked(locked) == null)
            {
                Log.Write(Log.Type.Warning, "Device parameter Locked missing, setting locked");
                UpdateSingleParameter(ParameterNamesDevice.Locked, null, null, null, null, true, false);
            }

            foreach (ParameterNamesDevice delay in new[] { ParameterNamesDevice.LockDelayCount, ParameterNamesDevice.UnlockDelayCount })
            {
                WcfParameter value = Get(delay);
                if (value.IntValue == null || value.IntValue < 0)
                {
                    Log.Write(Log.Type.Warning, $"Device parameter {delay} is {value.IntValue?.ToString() ?? "missing"}, setting {DEFAULT_DELAY_COUNT}");
                    UpdateSingleParameter(delay, null, null, DEFAULT_DELAY_COUNT, null, null, false);
                }
            }

            WcfParameter readTime = Get(ParameterNamesDevice.RfidReadTimeMilliSecs);
            if (readTime.IntValue == null || readTime.IntValue < MIN_RFID_READ_TIME_MSECS || readTime.IntValue > MAX_RFID_READ_TIME_MSECS)
            {
                Log.Write(Log.Type.Warning, $"Device parameter RfidReadTimeMilliSecs is {readTime.IntValue?.ToString() ?? "missing"}, setting {DEFAULT_RFID_READ_TIME_MSECS}");
                UpdateSingleParameter(ParameterNamesDevice.RfidReadTimeMilliSecs, null, null, DEFAULT_RFID_READ_TIME_MSECS, null, null, false);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The stored parameters with the service parameters. The hardware configuration is left
        /// Unknown; start-up works it out from the serial number.
        /// </summary>
        public WcfDeviceParameters GetDeviceParameters()
        {
            Dictionary<ParameterNamesDevice, WcfParameter> rows = ReadAll();
            WcfParameter Row(ParameterNamesDevice name) => rows.TryGetValue(name, out WcfParameter row) ? row : new WcfParameter { Name = name };

            WcfParameter credentials = Row(ParameterNamesDevice.ServiceSecureCredentials);
            WcfParameter status = Row(ParameterNamesDevice.ShutdownAndLatestStatus);
            WcfParameter resume = Row(ParameterNamesDevice.ResumeJoinCredentialsToken);

            var parameters = new WcfDeviceParameters
            {
                SerialNumber = Row(ParameterNamesDevice.SerialNumber).StringValue,
                ServiceUrl = credentials.StringValue,
                ServicePort = credentials.IntValue ?? NO_SERVICE_PORT,
                ServiceUseHttps = credentials.BoolValue ?? false,
                FileSyncTimeStamp = null,
                HardwareConfig = DeviceHardwareTypes.Unknown,
                RechargeableHardwareConfig = BatteryControlConfig.Unknown,
                LockDelayCount = Row(ParameterNamesDevice.LockDelayCount).IntValue ?? DEFAULT_DELAY_COUNT,
                UnlockDelayCount = Row(ParameterNamesDevice.UnlockDelayCount).IntValue ?? DEFAULT_DELAY_COUNT,
                Locked = ReadLocked(Row(ParameterNamesDevice.Locked)) ?? true,
                HeartbeatTime = status.DateTimeValue ?? DateTime.UtcNow,
                LoggedInEmployeeId = status.IntValue,
                ProperShutdown = status.BoolValue ?? true,
                LastEmployeeAccessName = Row(ParameterNamesDevice.LastAccessEmployeeName).StringValue,
                ServiceLockoutFailedAttempts = 0,
                ResumeJoinServiceToken = resume.StringValue,
                ResumeJoinServiceCredentialType = resume.IntValue,
                ResumeJoinServiceToken2 = Row(ParameterNamesDevice.ResumeJoinCredentialsToken2).StringValue,
                RfidDiagnosticTag = Row(ParameterNamesDevice.RfidDiagnosticTag).StringValue,
                RfidReaderConfig = Row(ParameterNamesDevice.RfidReaderConfig).StringValue,
                RfidReadTimeMilliSecs = Row(ParameterNamesDevice.RfidReadTimeMilliSecs).IntValue ?? DEFAULT_RFID_READ_TIME_MSECS,
                SecondaryBadgeReaderDeviceID = Row(ParameterNamesDevice.SecondaryBadgeReaderDeviceID).IntValue,
                ZoomIDEnabled = Row(ParameterNamesDevice.ZoomIDEnabled).BoolValue ?? false,
                ServiceParameters = new ServiceParametersDb(mConnection).GetServiceParameters()
            };

            foreach (ParameterNamesDevice printer in new[] { ParameterNamesDevice.LabelPrinter, ParameterNamesDevice.ReceiptPrinter })
            {
                WcfParameter row = Row(printer);
                if (row.StringValue != null)
                    parameters.GetPrinters().Add(new WcfDevicePrinter { Id = row.IntValue ?? 0, DisplayName = row.StringValue });
            }

            return parameters;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Writes every slot of one parameter (a slot passed as null is cleared). A setting the
        /// service backs up (see <see cref="ParameterNamesDeviceExtensions.IsBackedUp"/>) also queues
        /// a DeviceParameters pending update, unless <paramref name="queuePendingUpdate"/> is false.
        /// The number slot carries the service port of ServiceSecureCredentials and the credential
        /// type of ResumeJoinCredentialsToken; the yes/no slot the HTTPS flag and Locked.
        /// </summary>
        public void UpdateSingleParameter(ParameterNamesDevice parameterName, string parameterValue = null, DateTime? dateTimeValue = null,
            int? servicePort = null, double? doubleValue = null, bool? secureCredentialsBoolean = null, bool queuePendingUpdate = true)
        {
            var parameter = new WcfParameter
            {
                Name = parameterName,
                StringValue = parameterValue,
                DateTimeValue = dateTimeValue,
                IntValue = servicePort,
                DoubleValue = doubleValue,
                BoolValue = secureCredentialsBoolean
            };
            Write(parameter);

            if (queuePendingUpdate && parameter.Name.IsBackedUp())
                AddPendingUpdate();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>One parameter with its slots; all slots null when it is not stored.</summary>
        public WcfParameter Get(ParameterNamesDevice parameterName)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, SELECT_COLUMNS + " WHERE ParameterId = @parameterId"))
            {
                DeviceDbSql.Add(command, "@parameterId", SqlDbType.Int, (int)parameterName);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? ReadParameter(reader) : new WcfParameter { Name = parameterName };
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores a parameter as it comes (a backup restored from the service); nothing is queued.</summary>
        public void Add(WcfParameter parameter)
        {
            Write(parameter);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Queues a DeviceParameters pending update for this device's location, so the backed-up
        /// parameters are sent to the service.
        /// </summary>
        public void AddPendingUpdate()
        {
            string serialNumber = Get(ParameterNamesDevice.SerialNumber).StringValue;
            int locationId = serialNumber == null
                ? -1
                : new WcfDeviceGetter(mConnection).GetByPrimaryKey(serialNumber)?.InventoryLocationId ?? -1;

            new PendingUpdateDb(mConnection).UpdateForDevice(new WcfPendingUpdate
            {
                TimeUpdated = DateTime.UtcNow,
                LocationId = locationId,
                UpdateType = PendingUpdateTypes.DeviceParameters
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Locked is written either in the yes/no slot or as the text "true"/"false".</summary>
        private static bool? ReadLocked(WcfParameter locked)
        {
            if (locked.BoolValue.HasValue)
                return locked.BoolValue;
            return bool.TryParse(locked.StringValue, out bool value) ? value : (bool?)null;
        }

        //---------------------------------------------------------------------------------------------
        private void Write(WcfParameter parameter)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                "INSERT OR REPLACE INTO DeviceParameters (ParameterId, StringValue, DateTimeValue, IntValue, DoubleValue, BoolValue) " +
                "VALUES (@parameterId, @stringValue, @dateTimeValue, @intValue, @doubleValue, @boolValue)"))
            {
                DeviceDbSql.Add(command, "@parameterId", SqlDbType.Int, (int)parameter.Name);
                DeviceDbSql.Add(command, "@stringValue", SqlDbType.NVarChar, parameter.StringValue);
                DeviceDbSql.Add(command, "@dateTimeValue", SqlDbType.DateTime, parameter.DateTimeValue);
                DeviceDbSql.Add(command, "@intValue", SqlDbType.Int, parameter.IntValue);
                DeviceDbSql.Add(command, "@doubleValue", SqlDbType.Float, parameter.DoubleValue);
                DeviceDbSql.Add(command, "@boolValue", SqlDbType.Bit, parameter.BoolValue);
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        private Dictionary<ParameterNamesDevice, WcfParameter> ReadAll()
        {
            var rows = new Dictionary<ParameterNamesDevice, WcfParameter>();
            using (DbCommand command = DeviceDbSql.Command(mConnection, SELECT_COLUMNS))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    WcfParameter row = ReadParameter(reader);
                    rows[row.Name] = row;
                }
            }
            return rows;
        }

        //---------------------------------------------------------------------------------------------
        private static WcfParameter ReadParameter(DbDataReader reader)
        {
            return new WcfParameter
            {
                Name = (ParameterNamesDevice)DeviceDbSql.GetNullableInt(reader, "ParameterId").Value,
                StringValue = DeviceDbSql.GetString(reader, "StringValue"),
                DateTimeValue = DeviceDbSql.GetDateAsStored(reader, "DateTimeValue"),
                IntValue = DeviceDbSql.GetNullableInt(reader, "IntValue"),
                DoubleValue = DeviceDbSql.GetNullableDouble(reader, "DoubleValue"),
                BoolValue = DeviceDbSql.GetNullableBool(reader, "BoolValue")
            };
        }
    }
}
