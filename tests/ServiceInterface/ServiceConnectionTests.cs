using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Transactions;
using CentralService;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDevice.ServiceInterface;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared.FileManagement;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.ServiceInterface
{
    /// <summary>
    /// Join, connection, upload and update against the service stand-in on this machine, which
    /// runs the program's version: a join stored for a restart resumes and ends at the licence
    /// refusal; the device
    /// connects, downloads its device key though the licence is refused, uploads a tool change
    /// and its queued event logs and takes what the service calls back with (service parameters,
    /// a file to fetch, an export); a service of another version makes it download the update.
    /// </summary>
    public class ServiceConnectionTests : DeviceDatabaseTest
    {
        private const string SERIAL = "T14AE001";
        private readonly string mServiceFolder = Path.Combine(Path.GetTempPath(), "tcd-svc-" + Guid.NewGuid().ToString("N"));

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

        /// <summary>Runs the join worker as the join overlay does; the condition it ended with.</summary>
        private static ConditionCodes Join(TestDeviceInfo info, JoinServiceInfo joinInfo, bool restartRequired)
        {
            ConditionCodes result = ConditionCodes.Success;
            var done = new ManualResetEvent(false);
            using (AbstractJoinServiceBGW worker = JoinServiceBGWFactory.Get(info, SERIAL, joinInfo, restartRequired))
            {
                worker.RunWorkerCompleted += (sender, e) =>
                {
                    result = (e.Error as ToolControlException)?.Condition.Condition ?? ConditionCodes.Exception;
                    done.Set();
                };
                worker.RunWorkerAsync();
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)));
            }
            return result;
        }

        [Fact]
        public void JoinStoredForARestartResumesAfterItAndEndsAtTheLicenceRefusal()
        {
            TestDeviceInfo info = StartDevice();
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), AppInfo.AppVersion, mServiceFolder))
            {
                service.AddEmployee(new WcfEmployee { Id = 7, Badge = "B7" }, "ann", "hash of ann", Permissions.ServiceConnection);

                // A join from the menu is accepted, then stores its credentials and asks for the restart.
                Assert.Equal(ConditionCodes.JoinServiceRequiresRestart, Join(info, new JoinServiceInfo("127.0.0.1", port, false, "ann", "hash of ann"), true));
                info.Dispose();

                // After the restart the program's start resumes it with what was stored.
                info = new TestDeviceInfo(GuiTypes.ToolboxLocker, Start(DeviceHardwareTypes.ToolChestSim));
                info.PostSerialNumberValidateInitLoad();
                Assert.Equal(ConditionCodes.LicenseDownloadUnsuccessful, Join(info, new JoinServiceInfo(info.DeviceParameters), false));
                // Nothing of the join is kept, so the next start resumes it again.
                Assert.Equal(1, Read(info, db => new DeviceParametersDb(db).GetDeviceParameters().ResumeJoinServiceCredentialType));
            }
            info.Dispose();
        }

        [Fact]
        public void ConnectedDeviceUploadsItsEventLogsAndTakesWhatTheServiceSends()
        {
            TestDeviceInfo info = StartDevice();
            // A tool added at the device is queued for the service ahead of the event logs.
            new ToolChangeLocalUpdater(new List<WcfToolChangeUpdate> { new WcfToolChangeUpdate(0, new WcfTool { Tag = "TAG-1", SerialNumber = "W1" }) },
                                       info.EventInfo, info.UserDefinedFieldCache).Execute(-1, info.EventManager, info.DbConnectionString);
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), AppInfo.AppVersion, mServiceFolder))
            {
                var key = new WcfFileTransferRequest { Type = FileTypes.DeviceKey };
                Directory.CreateDirectory(Path.GetDirectoryName(service.FilePath(key)));
                File.WriteAllText(service.FilePath(key), "key of the device");

                var connection = info.Connection = new DeviceServiceConnectionManager(SERIAL, "127.0.0.1", port, false, info);

                WaitFor(() => Read(info, db => new EventLogDb(db, false).GetNextBatch()).Count == 0);
                Assert.True(connection.IsConnected);
                var uploaded = service.ReportsOf(SERIAL).OfType<List<WcfEventLog>>().Single();
                Assert.Equal(EventLogTypes.PowerStarted, uploaded.Single().Type);
                WcfTool tool = Read(info, db => new WcfToolGetter(db).GetByPrimaryKey(100000));
                Assert.Equal(("W1", "TAG-1"), (tool.SerialNumber, service.ToolOf(100000).Tool.Tag));
                WaitFor(() => File.Exists(new FileTypesLocator(FileTypes.DeviceKey).FullPath));
                Assert.Null(new ToolControlGUI.Licensing.LicenseGetter(null, info.GuiType).LicenseInfo);

                service.UpdateServiceParameters(SERIAL, new WcfServiceParameters { IssuedToolsPastDueTimeLength = 30 });
                WaitFor(() => Read(info, db => new ServiceParametersDb(db).GetIssuedToolPastDueMinutes()) == 30);

                var foam = new WcfFileTransferRequest { Type = FileTypes.DrawerFoam, SerialNumber = SERIAL, TypeIndex = 3, DownloadFromService = true };
                Directory.CreateDirectory(Path.GetDirectoryName(service.FilePath(foam)));
                File.WriteAllText(service.FilePath(foam), "foam of drawer 3");
                service.RequestFileTransfer(SERIAL, foam);
                string local = new FileTypesLocator(foam).FullPath;
                WaitFor(() => File.Exists(local));
                Assert.Equal("foam of drawer 3", File.ReadAllText(local));

                var export = new WcfFileTransferRequest { Type = FileTypes.ExportData, SerialNumber = SERIAL, FileName = "tools.csv", DownloadFromService = true };
                Directory.CreateDirectory(Path.GetDirectoryName(service.FilePath(export)));
                File.WriteAllText(service.FilePath(export), "exported tools");
                service.RequestFileTransfer(SERIAL, export);
                WaitFor(() => service.ReportsOf(SERIAL).OfType<WcfFileTransferRequest>().Any(r => r.Type == FileTypes.ExportData));
                Assert.Equal("exported tools", File.ReadAllText(new FileTypesLocator(export).FullPath));
                connection.Dispose();
            }
            info.Dispose();
            Directory.Delete(mServiceFolder, true);
        }

        /// <summary>The device's own records as its first start stores them, and two tools at it; each tool has its master tool.</summary>
        private static void AddDeviceAndTools(DbConnection db)
        {
            Execute(db, $"INSERT INTO Locations (ID, Name, LocationType) VALUES (20, 'Site', {(int)LocationTypes.Admin}), (30, '{SERIAL}', {(int)LocationTypes.Toolbox})");
            Execute(db, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (20, 20, 0), (30, 30, 0), (20, 30, 1)");
            Execute(db, $"INSERT INTO Devices (SerialNumber, InventoryLocationID, ToolID) VALUES ('{SERIAL}', 30, 40)");
            Execute(db, "INSERT INTO MasterTools (ID, PartNumber, Description) VALUES (1, 'TW', 'Torque wrench'), (2, 'HX', 'Hex key'), (3, 'TB', 'Toolbox')");
            Execute(db, "INSERT INTO DefaultTools (ID, PartNumber, Description, MasterIdDefault) VALUES (1, 'TW', 'Torque wrench', 1), (2, 'HX', 'Hex key', 2)");
            Execute(db, $@"INSERT INTO Tools (ID, MasterToolID, DefaultToolID, HomeLocationID, DeviceLocationID, SerialNumber) VALUES
                (40, 3, NULL, 20, 30, '{SERIAL}'), (1, 1, 1, 30, 30, 'W1'), (2, 2, 2, 30, 30, 'H1')");
        }

        /// <summary>
        /// The join's file channel, which it makes many calls on. Under Mono a streamed TCP channel
        /// serves one call (the service ends the connection after its reply, where .NET's channels
        /// keep theirs), so each call here takes a channel of its own from the program's factory.
        /// </summary>
        private class StreamChannels : IFileStreamService
        {
            private readonly ChannelFactory<IFileStreamService> mFactory;

            public StreamChannels(ChannelFactory<IFileStreamService> factory) => mFactory = factory;

            public Stream PullFile(WcfFileTransferRequest request) => mFactory.CreateChannel().PullFile(request);
            public void PushFile(Stream fileStream) => throw new NotSupportedException();
            public Stream PullDbStream(WcfDbStreamRequest request) => mFactory.CreateChannel().PullDbStream(request);
        }

        /// <summary>The device's join accepted by the service, and the file channel the join opens after it.</summary>
        private static (IDeviceService Device, WcfDeviceJoinServiceInfo Join, IFileStreamService Stream) JoinAccepted(TestDeviceInfo info, int port)
        {
            IDeviceService device = new DeviceServiceConnectionManager(SERIAL, "127.0.0.1", port, false, info, false).GetServiceInterface();
            WcfDeviceJoinServiceInfo join = device.JoinServiceStart(SERIAL, AppInfo.AppVersion, 1, "ann", "hash of ann");
            return (device, join, new StreamChannels(ServiceConnector.MakeStreamChannelFactory("127.0.0.1", join.ConnectionInfo.StreamingPort, port, false)));
        }

        [Fact]
        public void MergeSendsTheDevicesToolsToTheServiceAndRemapsItsRecordsToTheServicesIds()
        {
            TestDeviceInfo info = StartDevice();
            Read(info, db => { AddDeviceAndTools(db); return 0; });
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), AppInfo.AppVersion, mServiceFolder))
            {
                service.AddEmployee(new WcfEmployee { Id = 7, Badge = "B7" }, "ann", "hash of ann", Permissions.ServiceConnection);
                var (device, join, stream) = JoinAccepted(info, port);

                // Past the licence step, as the join worker merges (SyncDeviceDataWithService).
                Read(info, db =>
                {
                    JoinServiceOperations.SyncDatabaseWithServiceMergeMode(db, join, SERIAL, device, stream, info, false, null);
                    return 0;
                });

                WcfDevice remapped = Read(info, db => new WcfDeviceGetter(db).GetByPrimaryKey(SERIAL));
                Assert.Equal((join.JoiningLocationId, join.JoiningToolId), (remapped.InventoryLocationId, remapped.ToolId.Value));
                // The tools carry the service's ids, which it keeps them under, at the device's new location.
                List<WcfTool> tools = Read(info, db => WcfToolGetter.Query(db, "WHERE t.SerialNumber IN ('H1', 'W1')"));
                Assert.Equal(2, tools.Count);
                Assert.All(tools, tool => Assert.Equal((tool.SerialNumber, join.JoiningLocationId), (service.ToolOf(tool.ID)?.Tool.SerialNumber, tool.DeviceLocationID)));
            }
            info.Dispose();
        }

        [Fact]
        public void RestoreOntoAnEmptyDatabaseBringsBackTheToolsTheServiceKeepsAtTheDevicesLocation()
        {
            TestDeviceInfo info = StartDevice();
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), AppInfo.AppVersion, mServiceFolder))
            {
                service.AddEmployee(new WcfEmployee { Id = 7, Badge = "B7" }, "ann", "hash of ann", Permissions.ServiceConnection);
                var (device, join, stream) = JoinAccepted(info, port);
                // The device's tools as its tool sync sent them when it was joined before.
                service.UpdateTools(new List<WcfToolUpdate>
                {
                    new WcfToolUpdate { Tool = new WcfTool { SerialNumber = "W1", MasterToolID = 1, HomeLocationID = join.JoiningLocationId, DeviceLocationID = join.JoiningLocationId } },
                    new WcfToolUpdate { Tool = new WcfTool { SerialNumber = "H1", MasterToolID = 2, HomeLocationID = join.JoiningLocationId, DeviceLocationID = join.JoiningLocationId } }
                });
                Assert.True(device.JoinServiceStart(SERIAL, AppInfo.AppVersion, 1, "ann", "hash of ann").BackupIsAvailable);

                // Past the licence step, as the join worker restores (DownloadFromServiceBackup).
                using (var scope = new TransactionScope())
                {
                    Read(info, db =>
                    {
                        JoinServiceOperations.SyncDatabaseWithServiceBackupMode(db, join, SERIAL, stream, info, null);
                        return 0;
                    });
                    scope.Complete();
                }

                List<WcfTool> tools = Read(info, db => WcfToolGetter.Query(db, "WHERE t.DeviceLocationID = @id ORDER BY t.SerialNumber", ("@id", SqlDbType.Int, join.JoiningLocationId)));
                Assert.Equal(new[] { "H1", SERIAL, "W1" }, tools.Select(t => t.SerialNumber));
                Assert.Equal(join.JoiningLocationId, Read(info, db => new WcfDeviceGetter(db).GetByPrimaryKey(SERIAL)).InventoryLocationId);
            }
            info.Dispose();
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
