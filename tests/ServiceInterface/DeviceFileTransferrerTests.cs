using System;
using System.IO;
using ToolControlDevice.ServiceInterface;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.ServiceInterface
{
    /// <summary>
    /// The file-transfer rules: requests the device cannot take (an unknown kind, a name
    /// that leaves its folder, no file channel) fail before the service is asked. A transfer
    /// carried out is in ServiceConnectionTests.
    /// </summary>
    public class DeviceFileTransferrerTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "tcd-xfer-" + Guid.NewGuid().ToString("N"));

        /// <summary>The service's file channel, noting what it is asked.</summary>
        private class ServiceFiles : IFileStreamService
        {
            public WcfFileTransferRequest Pulled;
            public Stream PullFile(WcfFileTransferRequest request)
            {
                Pulled = request;
                return new MemoryStream();
            }
            public void PushFile(Stream fileStream) => throw new InvalidOperationException("not expected");
            public Stream PullDbStream(WcfDbStreamRequest request) => throw new InvalidOperationException("not expected");
        }

        public DeviceFileTransferrerTests() => FileTypesLocator.ProgramDataFolderOverride = mFolder;

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = null;
            if (Directory.Exists(mFolder))
                Directory.Delete(mFolder, true);
        }

        [Fact]
        public void RequestsTheDeviceCannotTakeFailBeforeTheServiceIsAsked()
        {
            var service = new ServiceFiles();

            Assert.Throws<NotSupportedException>(() => DeviceFileTransferrer.PerformFileTransferRequest(
                new WcfFileTransferRequest { Type = FileTypes.WebLogFile, DownloadFromService = true }, service));
            Assert.ThrowsAny<ArgumentException>(() => DeviceFileTransferrer.PerformFileTransferRequest(
                new WcfFileTransferRequest { Type = FileTypes.DrawerFoam, FileName = @"..\..\Device", DownloadFromService = true }, service));
            Assert.Null(service.Pulled);
            var noChannel = Assert.Throws<ToolControlException>(() => DeviceFileTransferrer.PerformFileTransferRequest(
                new WcfFileTransferRequest { Type = FileTypes.DrawerFoam, SerialNumber = "T14AA001", DownloadFromService = true }, null));
            Assert.Equal(ConditionCodes.HandleProxyNotAvailable, noChannel.Condition.Condition);
        }
    }
}
