using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The batteries of the device: the Batteries table, one row per location, UPS flag and slot.
    /// Works on the caller's connection and never closes it.
    /// </summary>
    public class BatteryDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public BatteryDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every stored battery, by location, the UPS first, then by slot.</summary>
        public List<WcfBattery> GetListOfAll()
        {
            var batteries = new List<WcfBattery>();
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                "SELECT LocationID, Slot, UpsSlot, SerialNumber, BatteryState, ChargeLevel, ChargeCapacity, ManufacturingDate, TemperatureDegF, " +
                "SafetyStatus, ChargingStatus, LastUpdatedTime FROM Batteries ORDER BY LocationID, UpsSlot DESC, Slot"))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    batteries.Add(new WcfBattery
                    {
                        LocationId = DeviceDbSql.GetNullableInt(reader, "LocationID") ?? -1,
                        Slot = DeviceDbSql.GetNullableInt(reader, "Slot") ?? 0,
                        UpsSlot = DeviceDbSql.GetNullableBool(reader, "UpsSlot") ?? false,
                        SerialNumber = DeviceDbSql.GetString(reader, "SerialNumber"),
                        BatteryState = (BatteryState)(DeviceDbSql.GetNullableInt(reader, "BatteryState") ?? 0),
                        ChargeLevel = DeviceDbSql.GetNullableInt(reader, "ChargeLevel") ?? 0,
                        ChargeCapacity = DeviceDbSql.GetNullableInt(reader, "ChargeCapacity") ?? 0,
                        ManufacturingDate = DeviceDbSql.GetDateAsStored(reader, "ManufacturingDate") ?? DateTime.MinValue,
                        TemperatureDegF = DeviceDbSql.GetNullableDouble(reader, "TemperatureDegF") ?? 0,
                        SafetyStatus = DeviceDbSql.GetNullableInt(reader, "SafetyStatus"),
                        ChargingStatus = DeviceDbSql.GetNullableInt(reader, "ChargingStatus"),
                        LastUpdatedTime = DeviceDbSql.GetDateAsStored(reader, "LastUpdatedTime") ?? DateTime.MinValue
                    });
                }
            }
            return batteries;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the battery in its location and slot, replacing what was stored there.</summary>
        public void Add(WcfBattery battery)
        {
            using (DbCommand delete = DeviceDbSql.Command(mConnection,
                "DELETE FROM Batteries WHERE LocationID = @locationId AND UpsSlot = @upsSlot AND Slot = @slot"))
            {
                DeviceDbSql.Add(delete, "@locationId", SqlDbType.Int, battery.LocationId);
                DeviceDbSql.Add(delete, "@upsSlot", SqlDbType.Bit, battery.UpsSlot);
                DeviceDbSql.Add(delete, "@slot", SqlDbType.Int, battery.Slot);
                delete.ExecuteNonQuery();
            }

            using (DbCommand insert = DeviceDbSql.Command(mConnection,
                "INSERT INTO Batteries (LocationID, Slot, UpsSlot, SerialNumber, BatteryState, ChargeLevel, ChargeCapacity, ManufacturingDate, " +
                "TemperatureDegF, SafetyStatus, ChargingStatus, LastUpdatedTime) VALUES (@locationId, @slot, @upsSlot, @serialNumber, @batteryState, " +
                "@chargeLevel, @chargeCapacity, @manufacturingDate, @temperatureDegF, @safetyStatus, @chargingStatus, @lastUpdatedTime)"))
            {
                DeviceDbSql.Add(insert, "@locationId", SqlDbType.Int, battery.LocationId);
                DeviceDbSql.Add(insert, "@slot", SqlDbType.Int, battery.Slot);
                DeviceDbSql.Add(insert, "@upsSlot", SqlDbType.Bit, battery.UpsSlot);
                DeviceDbSql.Add(insert, "@serialNumber", SqlDbType.NVarChar, battery.SerialNumber);
                DeviceDbSql.Add(insert, "@batteryState", SqlDbType.Int, battery.BatteryState);
                DeviceDbSql.Add(insert, "@chargeLevel", SqlDbType.Int, battery.ChargeLevel);
                DeviceDbSql.Add(insert, "@chargeCapacity", SqlDbType.Int, battery.ChargeCapacity);
                DeviceDbSql.Add(insert, "@manufacturingDate", SqlDbType.DateTime, battery.ManufacturingDate);
                DeviceDbSql.Add(insert, "@temperatureDegF", SqlDbType.Float, battery.TemperatureDegF);
                DeviceDbSql.Add(insert, "@safetyStatus", SqlDbType.Int, battery.SafetyStatus);
                DeviceDbSql.Add(insert, "@chargingStatus", SqlDbType.Int, battery.ChargingStatus);
                DeviceDbSql.Add(insert, "@lastUpdatedTime", SqlDbType.DateTime, battery.LastUpdatedTime);
                insert.ExecuteNonQuery();
            }
        }
    }
}
