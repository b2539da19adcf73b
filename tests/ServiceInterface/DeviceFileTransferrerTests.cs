using System;
using System.IO;
using System.Text;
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
    /// Job S3: a queued file-transfer request is carried out against the service's file channel;
    /// a drawer's foam file comes down to the place the drawer's training reads it from.
    /// </summary>
    public class DeviceFileTransferrerTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "tcd-xfer-" + Guid.NewGuid().ToString("N"));

        /// <summary>The service's file channel, answering each pull with the text it holds for the request.</summary>
        private class ServiceFiles : IFileStreamService
        {
            public WcfFileTransferRequest Pulled;
            public Stream PullFile(WcfFileTransferRequest request)
            {
                Pulled = request;
                return new MemoryStream(Encoding.UTF8.GetBytes($"foam of {request.SerialNumber} drawer {request.TypeIndex}"));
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
        public void DrawerFoamDownloadLandsWhereTheDrawerReadsIt()
        {
            var service = new ServiceFiles();
            var request = new WcfFileTransferRequest { Type = FileTypes.DrawerFoam, SerialNumber = "T14AA001", TypeIndex = 3, DownloadFromService = true };

            DeviceFileTransferrer.PerformFileTransferRequest(request, service);

            Assert.Same(request, service.Pulled);
            string path = new FileTypesLocator(request).FullPath;
            Assert.Equal("foam of T14AA001 drawer 3", File.ReadAllText(path));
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
