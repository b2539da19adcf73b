using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CentralService;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.ServiceInterface;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared.FileManagement;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.ServiceInterface
{
    /// <summary>
    /// Jobs S2 and S3 against the service stand-in on this machine: the device connects, uploads
    /// its queued event logs and takes what the service calls back with (service parameters, a
    /// file to fetch); a service of another version makes it download the update instead.
    /// </summary>
    public class ServiceConnectionTests : DeviceDatabaseTest
    {
        private const string SERIAL = "T12AA001";
        private readonly string mServiceFolder = Path.Combine(Path.GetTempPath(), "tcd-svc-" + Guid.NewGuid().ToString("N"));

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private TestDeviceInfo StartDevice()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var info = new TestDeviceInfo(GuiTypes.ToolboxLocker, Start(DeviceHardwareTypes.ToolChestSim));
            info.PostSerialNumberValidateInitLoad(); // queues the power log of the start
            return info;
        }

        private static T Read<T>(TestDeviceInfo info, Func<DbConnection, T> read)
        {
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                return read(connection);
            }
        }

        [Fact]
        public void ConnectedDeviceUploadsItsEventLogsAndTakesWhatTheServiceSends()
        {
            TestDeviceInfo info = StartDevice();
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), AppInfo.AppVersion, mServiceFolder))
            {
                var connection = new DeviceServiceConnectionManager(SERIAL, "127.0.0.1", port, false, info);

                WaitFor(() => Read(info, db => new EventLogDb(db, false).GetNextBatch()).Count == 0);
                Assert.True(connection.IsConnected);
                var uploaded = service.ReportsOf(SERIAL).OfType<List<WcfEventLog>>().Single();
                Assert.Equal(EventLogTypes.PowerStarted, uploaded.Single().Type);

                service.UpdateServiceParameters(SERIAL, new WcfServiceParameters { IssuedToolsPastDueTimeLength = 30 });
                WaitFor(() => Read(info, db => new ServiceParametersDb(db).GetIssuedToolPastDueMinutes()) == 30);

                var foam = new WcfFileTransferRequest { Type = FileTypes.DrawerFoam, SerialNumber = SERIAL, TypeIndex = 3, DownloadFromService = true };
                Directory.CreateDirectory(Path.GetDirectoryName(service.FilePath(foam)));
                File.WriteAllText(service.FilePath(foam), "foam of drawer 3");
                service.RequestFileTransfer(SERIAL, foam);
                string local = new FileTypesLocator(foam).FullPath;
                WaitFor(() => File.Exists(local));
                Assert.Equal("foam of drawer 3", File.ReadAllText(local));
                connection.Dispose();
            }
            info.Dispose();
            Directory.Delete(mServiceFolder, true);
        }

        [Fact]
        public void ServiceOfAnotherVersionMakesTheDeviceDownloadTheUpdateInsteadOfConnecting()
        {
            TestDeviceInfo info = StartDevice();
            var updates = new BlockingCollection<string>();
            info.EventManager.GetEvent<Events.SoftwareUpdatePendingEvent>().Subscribe(updates.Add, true);
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), "99.1.0.0", mServiceFolder))
            {
                var update = new WcfFileTransferRequest { Type = info.GuiType.GetUpdateFileType(), DownloadFromService = true };
                Directory.CreateDirectory(Path.GetDirectoryName(service.FilePath(update)));
                File.WriteAllText(service.FilePath(update), "installer 99.1");

                var connection = new DeviceServiceConnectionManager(SERIAL, "127.0.0.1", port, false, info);

                Assert.True(updates.TryTake(out string version, TimeSpan.FromSeconds(10)));
                Assert.Equal("99.1.0.0", version);
                Assert.Equal("installer 99.1", File.ReadAllText(UpdateFileGetter.GetUpdateFilePath(update.Type)));
                Assert.False(connection.IsConnected);
                Assert.Equal(1, Read(info, db => new EventLogDb(db, false).GetNextBatch()).Count); // nothing uploaded
                connection.Dispose();
            }
            info.Dispose();
            Directory.Delete(mServiceFolder, true);
        }
    }
}
