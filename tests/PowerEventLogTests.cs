using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI.Shared.Devices;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace ToolControlDevice.Tests
{
    /// <summary>
    /// Each start writes a power log, a start after a crash (the heartbeat left the
    /// device marked running) an improper-shutdown log too; the logs queue in the device database
    /// as the batch the service upload sends. A window reinitialize ends the device's run
    /// properly, with no power log, before the window starts it anew.
    /// </summary>
    public class PowerEventLogTests : DeviceDatabaseTest
    {
        private TestDeviceInfo StartDevice()
        {
            var info = new TestDeviceInfo(GuiTypes.ToolboxLocker, Start(DeviceHardwareTypes.ToolLockerSim));
            info.PostSerialNumberValidateInitLoad();
            return info;
        }

        [Fact]
        public void AStartAfterACrashLogsAnImproperShutdownAndTheUploadBatchCarriesThePowerLogs()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);

            TestDeviceInfo crashed = StartDevice(); // never disposed: the program died
            StartDevice().Dispose();
            StartDevice().Dispose();

            using (DbConnection connection = DalFactory.GetDbConnection(crashed.DbConnectionString))
            {
                connection.Open();
                var eventLogDb = new EventLogDb(connection, true);
                Assert.Equal(DeviceDataToServicePendingValues.EventLogOrPendingUpdate, eventLogDb.IsAnyServiceUpdates());
                var batch = eventLogDb.GetNextBatch();
                Assert.Equal(new[] { EventLogTypes.PowerStarted, EventLogTypes.PowerFailedImproper, EventLogTypes.PowerStarted, EventLogTypes.PowerStarted },
                    batch.Select(log => log.Type).ToArray());
                Assert.All(batch, log => Assert.Equal(TestDeviceInfo.PARENT_LOCATION_ID, log.DeviceParentLocationId));

                eventLogDb.DeleteIdAndBelow(batch.Max(log => log.ID));
                Assert.Empty(eventLogDb.GetNextBatch());
            }
        }

        [Fact]
        public void WindowReinitializeShutsTheDeviceDownProperlyAndThenReinitializes()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            TestDeviceInfo info = StartDevice();
            var reinitialized = new ManualResetEventSlim();

            info.RequestShutdown(new ShutdownRequestInfo(ShutdownTypes.LogShutdown, "test")); // no shutdown under way: nothing happens
            info.RequestShutdown(new ShutdownRequestInfo(ShutdownTypes.DeviceWindowReinitialize, "MainWindow", null, false, reinitialized.Set));

            Assert.True(reinitialized.Wait(TimeSpan.FromSeconds(5)));
            Assert.True(Start(DeviceHardwareTypes.ToolLockerSim).Parameters.ProperShutdown);
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                Assert.Equal(EventLogTypes.PowerStarted, new EventLogDb(connection, false).GetNextBatch().Single().Type);
            }
        }
    }
}
