using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlDevice.Hardware.ToolBox;
using ToolControlSystem;
using ToolControlHardware.Communication.Commands;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// Jobs T2/T13 on the toolbox simulator: login unlocks the box, a drawer is opened and closed,
    /// and the logout locks it (AbpBoxLocker) and completes with the opened drawer's images.
    /// </summary>
    public class ToolboxSimulatorLogoutTests : DeviceDatabaseTest
    {
        private const int DRAWER = 2;
        private const string SERIAL = "T14AE001";

        [Fact]
        public void LogoutAfterLoginCompletesWithTheOpenedDrawersImages()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var info = new TestDeviceInfo(GuiTypes.ToolboxLocker, Start(DeviceHardwareTypes.ToolChestSim));
            var image = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.DrawerImage, TypeIndex = DRAWER, DownloadFromService = false, SerialNumber = SERIAL });
            image.CreateDirectoryIfDoesNotExist();
            using (var bitmap = new Bitmap(8, 4))
            using (var jpeg = new MemoryStream())
            {
                bitmap.Save(jpeg, ImageFormat.Jpeg);
                File.WriteAllBytes(image.FullPath, jpeg.ToArray());
            }
            // As ToolboxHardware.OnInitializeComplete leaves it after an OK bring-up.
            var hal = new ToolboxHALMock(SERIAL, false) { SupportsSetSystemMode = true };

            // As ToolboxHardware.LogIn unlocks.
            var unlocked = new TaskCompletionSource<ConditionCodes>();
            hal.SetSystemModeManaged(new ToolBoxOpenHelper(info, SystemModes.Unlocked, result => unlocked.TrySetResult(result)));
            Assert.True(unlocked.Task.Wait(10000), "unlock did not complete");
            Assert.Equal(ConditionCodes.Success, unlocked.Task.Result);
            hal.TestChangeDrawerStateStatus(new DrawerStateChangeData(DRAWER, true, false));
            hal.TestChangeDrawerStateStatus(new DrawerStateChangeData(DRAWER, false, true));

            // As ToolboxHardware.StartHardwareLogoutProcess locks.
            var loggedOut = new TaskCompletionSource<ToolboxLogoutData>();
            new ToolboxLogoutHelper(hal, info, false, false, false, false, data => loggedOut.TrySetResult(data));
            Assert.True(loggedOut.Task.Wait(10000), "logout did not complete");
            Assert.Equal(ConditionCodes.Success, loggedOut.Task.Result.Result);
            Assert.Equal(new[] { DRAWER, DRAWER }, loggedOut.Task.Result.ImageSet.Select(i => i.Drawer));
        }
    }
}
