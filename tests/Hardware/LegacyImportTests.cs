using System;
using System.IO;
using System.Linq;
using System.Threading;
using ToolControlDevice.Hardware;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// A new locker takes an older unit's data. The setup's screens are answered as the
    /// user would: Import, the sn.bin of the legacy folder, confirm; the serial number is stored,
    /// the legacy parameters imported and the import's results shown.
    /// </summary>
    public class LegacyImportTests : DeviceDatabaseTest
    {
        [Fact]
        public void LegacyImportOnANewDeviceStoresTheSerialAndImportsTheLegacyParameters()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var info = new LockerInfo(Start(DeviceHardwareTypes.ToolLockerSim));
            string legacy = Path.Combine(Path.GetDirectoryName(mDeviceFile), "legacy");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "sn.bin"), "L12AA007\0");
            using (var writer = new BinaryWriter(File.Create(Path.Combine(legacy, "params.bin"))))
            {
                foreach (int value in new[] { 1200, 800, 9000 })
                {
                    writer.Write(true);
                    writer.Write(value);
                }
            }

            new NewDeviceSetupToolboxLocker(info).StartSetupProcess();
            ((DialogOverlayVM)info.Overlay.CurrentOverlay).CancelCommand.Execute(null); // Import
            var picker = (FilePickerOverlayVM)info.Overlay.CurrentOverlay;
            picker.OpenCommand.Execute(new FilePickerOverlayVM.Entry("legacy", legacy, true));
            picker.OpenCommand.Execute(picker.Entries.Single(entry => entry.Name == "sn.bin"));
            picker.FinishCommand.Execute(null);
            ((DialogOverlayVM)info.Overlay.CurrentOverlay).OkCommand.Execute(null); // confirm

            Assert.True(SpinWait.SpinUntil(() => info.Overlay.CurrentOverlay is MessageOverlayVM, TimeSpan.FromSeconds(10)));
            Assert.Equal("Generic", info.CurrentEmployee.DisplayName);
            info.Dispose();
            WcfDeviceParameters parameters = Start(DeviceHardwareTypes.ToolLockerSim).Parameters;
            Assert.Equal("L12AA007", parameters.SerialNumber);
            Assert.Equal(new[] { 1200, 800, 9000 }, new[] { parameters.LockDelayCount, parameters.UnlockDelayCount, parameters.RfidReadTimeMilliSecs });
        }

        /// <summary>The device TestDeviceInfo places, as a locker.</summary>
        private class LockerInfo : TestDeviceInfo
        {
            public LockerInfo(InitializeResults results)
                : base(GuiTypes.ToolboxLocker, results)
            {
            }

            protected override void InitializeDeviceLocationAndEventInfo()
            {
                base.InitializeDeviceLocationAndEventInfo();
                DeviceLocation = new WcfLocation(LocationTypes.Locker) { Id = LOCATION_ID };
            }
        }
    }
}
