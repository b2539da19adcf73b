using System;
using System.Data.Common;
using System.IO;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests
{
    /// <summary>
    /// The database half of start-up: AbstractDeviceInitializer opens the local "Device"
    /// file, brings its schema up to date, validates and loads the device parameters and finds the
    /// config applied to the device's location.
    /// </summary>
    public class StartupDatabaseTests : DeviceDatabaseTest
    {
        [Fact]
        public void MissingDeviceFileIsAnInitializationErrorAndDefaultsAreUsed()
        {
            InitializeResults results = Start(DeviceHardwareTypes.ToolLockerSim);

            Assert.Equal(ConditionCodes.DbFileDoesNotExist, results.InitializationError.Condition.Condition);
            Assert.Null(results.DbConnectionString);
            Assert.Equal(DeviceHardwareTypes.ToolLockerSim, results.Parameters.HardwareConfig);
            Assert.Equal(-1, results.Config.LocationId);
        }

        [Fact]
        public void EmptyDeviceFileGetsTheSchemaAndValidatedParameters()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);

            InitializeResults results = Start(DeviceHardwareTypes.ToolChestSim);

            Assert.Null(results.InitializationError);
            Assert.NotNull(results.DbConnectionString);
            Assert.True(results.Parameters.Locked);
            Assert.Equal(5000, results.Parameters.LockDelayCount);
            Assert.Null(results.Parameters.SerialNumber);
            Assert.Equal(DeviceHardwareTypes.ToolChestSim, results.Parameters.HardwareConfig);
            Assert.Equal(GuiTypes.ToolboxLocker, results.GuiType);
            Assert.Equal(-1, results.Config.LocationId);
            using (DbConnection connection = DalFactory.GetDbConnection(results.DbConnectionString))
            {
                connection.Open();
                using (DbCommand command = DalFactory.GetDbCommand("SELECT COUNT(*) FROM sqlite_master WHERE name = 'Devices'", connection))
                    Assert.Equal(1L, command.ExecuteScalar());
            }
        }

        [Fact]
        public void RegisteredDeviceTakesItsTypeFromTheSerialAndTheConfigOfItsNearestConfiguredAncestor()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var connectionString = DalFactory.CreateSqliteFileDatabaseConnectionString("Device");
            new DbUpdater(connectionString, false).DbUpdate();
            using (DbConnection connection = DalFactory.GetDbConnection(connectionString))
            {
                connection.Open();
                new DeviceParametersDb(connection).UpdateSingleParameter(ParameterNamesDevice.SerialNumber, "L12AA007");
                new DeviceDb(connection).Add(new WcfDevice { SerialNumber = "L12AA007", InventoryLocationId = 30 });
                // Location 30 (the locker) lies under 20, which lies under 10; only 10 and the root have a config.
                Execute(connection, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (10, 30, 2), (20, 30, 1), (1, 30, 3), (30, 30, 0)");
                var config = WcfConfig.GetDefault(10);
                config.PortalSessionTimeoutSeconds = 45;
                new ConfigDb(connection).Add(config);
                new ConfigDb(connection).Add(WcfConfig.GetDefault(1));
            }

            InitializeResults results = Start(DeviceHardwareTypes.ToolChestSim);

            Assert.Null(results.InitializationError);
            Assert.Equal("L12AA007", results.Parameters.SerialNumber);
            Assert.Equal(DeviceHardwareTypes.ToolLocker, results.Parameters.HardwareConfig);
            Assert.Equal(10, results.Config.LocationId);
            Assert.Equal(45, results.Config.PortalSessionTimeoutSeconds);
        }
    }
}
