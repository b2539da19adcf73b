using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlDevice.Hardware.ToolBox;
using ToolControlDevice.Hardware.Toolbox.UserControls;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlHardware.Communication.Commands;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// The toolbox simulator locks with the program's locker modes: the box is unlocked, a drawer
    /// is opened and closed, and the lock (AbpBoxLocker) delivers that drawer's images, at logout
    /// (also after a failed lock retried from its dialog) and for a training image.
    /// </summary>
    public class ToolboxSimulatorLogoutTests : DeviceDatabaseTest
    {
        private const int DRAWER = 2;
        private const string SERIAL = "T14AE001";

        private TestDeviceInfo mInfo;

        /// <summary>The simulator with a stored image of the drawer, unlocked in the given mode as the program unlocks.</summary>
        private ToolboxHALMock UnlockedSimulator(SystemModes openMode)
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            mInfo = new TestDeviceInfo(GuiTypes.ToolboxLocker, Start(DeviceHardwareTypes.ToolChestSim));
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

            var unlocked = new TaskCompletionSource<ConditionCodes>();
            hal.SetSystemModeManaged(new ToolBoxOpenHelper(mInfo, openMode, result => unlocked.TrySetResult(result)));
            Assert.True(unlocked.Task.Wait(10000), "unlock did not complete");
            Assert.Equal(ConditionCodes.Success, unlocked.Task.Result);
            return hal;
        }

        /// <summary>The close follows once the open has been delivered, as from the simulator window.</summary>
        private static void OpenAndCloseDrawer(ToolboxHALMock hal)
        {
            var opened = new ManualResetEventSlim();
            Action<DrawerStateChangeData> onOpened = data => opened.Set();
            hal.DrawerStateChangedEvent += onOpened;
            hal.TestChangeDrawerStateStatus(new DrawerStateChangeData(DRAWER, true, false));
            Assert.True(opened.Wait(5000), "drawer open not delivered");
            hal.DrawerStateChangedEvent -= onOpened;
            hal.TestChangeDrawerStateStatus(new DrawerStateChangeData(DRAWER, false, true));
        }

        [Fact]
        public void LogoutAfterLoginCompletesWithTheOpenedDrawersImages()
        {
            // As ToolboxHardware.LogIn unlocks.
            ToolboxHALMock hal = UnlockedSimulator(SystemModes.Unlocked);
            OpenAndCloseDrawer(hal);

            // As ToolboxHardware.StartHardwareLogoutProcess locks.
            var loggedOut = new TaskCompletionSource<ToolboxLogoutData>();
            new ToolboxLogoutHelper(hal, mInfo, false, false, false, false, data => loggedOut.TrySetResult(data));
            Assert.True(loggedOut.Task.Wait(10000), "logout did not complete");
            Assert.Equal(ConditionCodes.Success, loggedOut.Task.Result.Result);
            Assert.Equal(new[] { DRAWER, DRAWER }, loggedOut.Task.Result.ImageSet.Select(i => i.Drawer));
        }

        [Fact]
        public void LockCancelledWhileItsCommandIsOutReportsOnlyTheCancel()
        {
            // As the foam training cancels its box mode change while the command is with the hardware.
            ToolboxHALMock hal = UnlockedSimulator(SystemModes.Unlocked);
            var results = new System.Collections.Concurrent.ConcurrentQueue<ConditionCodes>();
            var secure = new ToolBoxSecureHelper(mInfo, SystemModes.smMaintenanceUnlocked, results.Enqueue);
            hal.SetSystemModeManaged(secure);
            secure.Cancel();
            Thread.Sleep(500);
            Assert.Equal(new[] { ConditionCodes.Cancelled }, results.ToArray());
        }

        [Fact]
        public void LogoutLockThatFailsCompletesAfterRetryFromTheLockFailDialog()
        {
            ToolboxHALMock hal = UnlockedSimulator(SystemModes.Unlocked);
            OpenAndCloseDrawer(hal);
            hal.LockBehavior = ToolboxHALMockLockBehaviors.ForceUnlocked;

            var loggedOut = new TaskCompletionSource<ToolboxLogoutData>();
            new ToolboxLogoutHelper(hal, mInfo, false, false, false, false, data => loggedOut.TrySetResult(data));
            LockFailDialogVM dialog = null;
            Assert.True(SpinWait.SpinUntil(() => (dialog = OverlayManager.For(mInfo).CurrentOverlay as LockFailDialogVM) != null, 10000), "no lock fail dialog");
            Assert.False(loggedOut.Task.IsCompleted);

            hal.LockBehavior = ToolboxHALMockLockBehaviors.Normal;
            dialog.RetryCommand.Execute(null);
            Assert.True(loggedOut.Task.Wait(10000), "logout did not complete");
            Assert.Equal(ConditionCodes.Success, loggedOut.Task.Result.Result);
            Assert.Contains(loggedOut.Task.Result.ImageSet, i => i.Drawer == DRAWER);
        }

        [Fact]
        public void TrainingImageGrabInServiceModeReturnsTheClosedDrawersImage()
        {
            // As SignatureTrainerBGW unlocks for training.
            ToolboxHALMock hal = UnlockedSimulator(SystemModes.IdleInService);

            var grabbed = new TaskCompletionSource<(ConditionCodes, Bitmap)>();
            hal.SetSystemModeManaged(new ToolBoxDrawerImageHelper(DRAWER, 100, mInfo, (result, image) => grabbed.TrySetResult((result, image))));
            OpenAndCloseDrawer(hal);

            Assert.True(grabbed.Task.Wait(10000), "image grab did not complete");
            Assert.Equal(ConditionCodes.Success, grabbed.Task.Result.Item1);
            Assert.Equal(new Size(8, 4), grabbed.Task.Result.Item2.Size);
        }
    }
}
