using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ToolControlDatabase;
using ToolControlGUI.Shared.Devices;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Tests
{
    /// <summary>
    /// A device's "Device" database in a folder of the test's own (the program-data folder is
    /// pointed there), brought up the way the program starts: by AbstractDeviceInitializer.
    /// </summary>
    public abstract class DeviceDatabaseTest : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "tcd-db-" + Guid.NewGuid().ToString("N"));
        protected readonly string mDeviceFile;

        /// <summary>The program's initializer, started as a reinitialize with the program's mutex handed in.</summary>
        private class DeviceInitializer : AbstractDeviceInitializer
        {
            public InitializeResults Run(DeviceHardwareTypes expected) => Initialize(expected, true, new Mutex());
        }

        protected DeviceDatabaseTest()
        {
            FileTypesLocator.ProgramDataFolderOverride = mFolder;
            var database = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.SQLite, FileName = "Device" }, null, false);
            database.CreateDirectoryIfDoesNotExist();
            mDeviceFile = database.FullPath;
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = null;
            Directory.Delete(mFolder, true);
        }

        protected static InitializeResults Start(DeviceHardwareTypes expected) => new DeviceInitializer().Run(expected);

        /// <summary>A free TCP port on the loopback address (for a stand-in service).</summary>
        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static void Execute(DbConnection connection, string sql)
        {
            using (DbCommand command = DalFactory.GetDbCommand(sql, connection))
                command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The device's display manager as start-up leaves it, made with AbstractDeviceInfo's own test
    /// constructor (the program's Mediator needs WPF, which Mono lacks); it places the device at
    /// its inventory location <see cref="LOCATION_ID"/> under <see cref="PARENT_LOCATION_ID"/>.
    /// </summary>
    public class TestDeviceInfo : AbstractDeviceInfo
    {
        public const int LOCATION_ID = 30;
        public const int PARENT_LOCATION_ID = 20;
        public const int DEVICE_TOOL_ID = 40;

        public TestDeviceInfo(GuiTypes guiType, InitializeResults results)
            : base(guiType, results.Parameters.HardwareConfig, results.DbConnectionString, results.Config, results.Parameters)
        {
        }

        /// <summary>The device's service connection, whose channels the device's screens use while it is connected (as Mediator's).</summary>
        public ToolControlDevice.ServiceInterface.DeviceServiceConnectionManager Connection { get; set; }

        public override IAdminClientService ServiceInterface => Connection?.IsConnected == true ? Connection.DeviceService : null;
        public override IFileStreamService StreamInterface => Connection?.IsConnected == true ? Connection.StreamService : null;

        protected override AbstractNewDeviceSetup GetNewDeviceSetupManager() => throw new NotSupportedException();

        protected override void InitializeSubClass()
        {
        }

        protected override AbstractShutdownHandler GetShutdownHandler(ShutdownRequestInfo shutdownRequest) => new ShutdownHandlerDb(this, shutdownRequest);

        /// <summary>What a published ShutdownRequestEvent does in the program.</summary>
        public void RequestShutdown(ShutdownRequestInfo request) => OnShutdownRequest(request);

        protected override void InitializeDeviceLocationAndEventInfo()
        {
            Device = new WcfDevice { SerialNumber = DeviceParameters.SerialNumber, InventoryLocationId = LOCATION_ID, ToolId = DEVICE_TOOL_ID };
            DeviceLocation = new WcfLocation(LocationTypes.Toolbox) { Id = LOCATION_ID };
            EventInfo = new EventLogInfo { DeviceLocationId = LOCATION_ID, DeviceParentLocationId = PARENT_LOCATION_ID };
        }
    }
}
