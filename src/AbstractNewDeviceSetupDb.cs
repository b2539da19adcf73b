using System.Data;
using System.Data.Common;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice
{
    /// <summary>
    /// New device setup of a device that keeps its data in its own database: the serial number goes
    /// into the device parameters, and the device gets the records the rest of the program reads
    /// from the start on — its location (named by its serial number, of the kind the serial number
    /// gives) under a local administrative location, its own tool (homed at that parent and kept at
    /// its location, as the service join expects, with a master tool of the device's kind), its Devices row and a generic employee. All are numbered locally (below the service's id
    /// range); joining the service renumbers them (DevicePreServiceJoinPrepper.DeviceRemap). A device
    /// row already stored under the serial number (an earlier setup that stopped short) is kept.
    /// </summary>
    public abstract class AbstractNewDeviceSetupDb : AbstractNewDeviceSetup
    {
        //---------------------------------------------------------------------------------------------
        protected AbstractNewDeviceSetupDb(AbstractDeviceInfo mediator)
            : base(mediator)
        {
        }

        //---------------------------------------------------------------------------------------------
        protected override void StoreNewSerialNumber(string serialNumber)
        {
            DeviceInfo deviceInfo = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber);

            using (DbConnection connection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
            {
                connection.Open();
                if (new WcfDeviceGetter(connection).GetByPrimaryKey(serialNumber) == null)
                {
                    CreateDeviceRecords(connection, serialNumber, deviceInfo);
                }
                else
                {
                    Log.Write($"Device {serialNumber} already stored; keeping its records");
                }

                // Stored last: a failure above leaves the device without a serial number, so the
                // next start asks again.
                new DeviceParametersDb(connection).UpdateSingleParameter(ParameterNamesDevice.SerialNumber, serialNumber);
            }

            // The running mediator goes on with the new serial number (the import and the join
            // read it before the window starts anew).
            mMediator.DeviceParameters.SerialNumber = serialNumber;
            mMediator.DeviceParameters.RechargeableHardwareConfig = deviceInfo.BatteryConfig;
            mMediator.DeviceParameters.HardwareConfig = deviceInfo.Type.GetDeviceHardwareType(deviceInfo.IsEmulator);
            Log.Write(Log.Type.IMPORTANT, $"Serial number {serialNumber} stored ({deviceInfo.DefaultDescription})");
        }

        //---------------------------------------------------------------------------------------------
        private static void CreateDeviceRecords(DbConnection connection, string serialNumber, DeviceInfo deviceInfo)
        {
            var locationDb = new LocationDb(connection);

            int parentId = locationDb.GetNextAvailableId();
            locationDb.Add(new WcfLocation(LocationTypes.Admin) { Id = parentId, Name = deviceInfo.DefaultDescription });
            AddClosure(connection, parentId, parentId, 0);

            int deviceLocationId = locationDb.GetNextAvailableId();
            locationDb.Add(new WcfLocation(GetLocationType(deviceInfo.Type)) { Id = deviceLocationId, Name = serialNumber });
            AddClosure(connection, deviceLocationId, deviceLocationId, 0);
            AddClosure(connection, parentId, deviceLocationId, 1);

            // The device's own tool carries the device's statuses (not functioning, lost
            // communications); like every tool it has a master tool (the device's kind), and it is
            // homed where the device stands and kept at the device's location, where a service
            // join keeps it.
            int masterToolId = DeviceDbSql.NextLocalId(connection, "MasterTools");
            DeviceDbSql.Execute(connection, "INSERT INTO MasterTools (ID, PartNumber, Description) VALUES (@id, @partNumber, @description)",
                ("@id", SqlDbType.Int, masterToolId), ("@partNumber", SqlDbType.NVarChar, deviceInfo.DefaultDescription),
                ("@description", SqlDbType.NVarChar, deviceInfo.DefaultDescription));
            var deviceTool = new WcfTool
            {
                MasterToolID = masterToolId,
                HomeLocationID = parentId,
                DeviceLocationID = deviceLocationId,
                SerialNumber = serialNumber,
                Quantity = 1
            };
            new ToolsDb(connection).Add(deviceTool);

            new DeviceDb(connection).Add(new WcfDevice
            {
                SerialNumber = serialNumber,
                InventoryLocationId = deviceLocationId,
                ToolId = deviceTool.ID,
                Locked = true
            });

            // The generic employee, the device's first: the legacy import (NewDeviceSetupToolboxLocker)
            // works as it until the service join brings the real ones.
            new EmployeeDb(connection, false).Add(new WcfEmployee { Id = DeviceDbSql.NextLocalId(connection, "Employees"), LastName = "Generic", DisplayName = "Generic", HomeLocationId = deviceLocationId });

            Log.Write($"Device {serialNumber} stored at location {deviceLocationId} under {parentId}, device tool {deviceTool.ID}");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The kind of location a device of that hardware type is.</summary>
        public static LocationTypes GetLocationType(DeviceHardwareTypes type)
        {
            switch (type.GetDeviceHardwareType(false))
            {
                case DeviceHardwareTypes.ToolChest:
                    return LocationTypes.Toolbox;
                case DeviceHardwareTypes.ToolLocker:
                    return LocationTypes.Locker;
                case DeviceHardwareTypes.ToolReturnSlot:
                    return LocationTypes.ToolKiosk;
                case DeviceHardwareTypes.WallScanner:
                    return LocationTypes.Portal;
                case DeviceHardwareTypes.ToolCrib:
                    return LocationTypes.ToolCrib;
                default:
                    return LocationTypes.Undetermined;
            }
        }

        //---------------------------------------------------------------------------------------------
        private static void AddClosure(DbConnection connection, int ancestor, int descendant, int depth)
        {
            using (DbCommand command = DalFactory.GetDbCommand("INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (@ancestor, @descendant, @depth)", connection))
            {
                AddParameter(command, "@ancestor", ancestor);
                AddParameter(command, "@descendant", descendant);
                AddParameter(command, "@depth", depth);
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        private static void AddParameter(DbCommand command, string name, int value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbType.Int32;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
