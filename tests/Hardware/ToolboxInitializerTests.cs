using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Communication.Sockets;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// The toolbox bring-up tries the PI lock board first; a board that reports a legacy
    /// firmware version is brought up as the legacy lock board (no battery board configured).
    /// The board is reached on a free loopback port through HardwareSocket.AddressOverride and PortOffset.
    /// </summary>
    public class ToolboxInitializerTests : IDisposable
    {
        private const int LOCK_BOARD_PORT = 50000;

        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "tcd-tbinit-" + Guid.NewGuid().ToString("N"));
        private readonly List<int> mBuffered = new List<int>();
        private readonly List<HardwareCommands> mReceived = new List<HardwareCommands>();
        private byte mBootMode = (byte)BootStatusResponse.BootModeStatusValues.SOFTWARE_BOOT;

        public ToolboxInitializerTests()
        {
            FileTypesLocator.ProgramDataFolderOverride = mFolder;
            HardwareSocket.AddressOverride = "127.0.0.1";
        }

        public void Dispose()
        {
            HardwareSocket.AddressOverride = null;
            HardwareSocket.PortOffset = 0;
            FileTypesLocator.ProgramDataFolderOverride = null;
            if (Directory.Exists(mFolder))
                Directory.Delete(mFolder, true);
        }

        /// <summary>A legacy lock board: boot status with the legacy version, execute (then it restarts), other commands (lock delays, shutdown) succeed.</summary>
        private void OnBoardReceived(LoopbackBoard board, byte[] chunk)
        {
            lock (mBuffered)
            {
                mBuffered.AddRange(chunk.Select(b => (int)b));
                while (true)
                {
                    byte[] buffer = mBuffered.Select(b => (byte)b).ToArray();
                    int used = EE_CommandWrapper.ParsePacket(buffer, 0, buffer.Length, out _, out HardwareCommands command, out byte[] data);
                    if (data == null)
                        return;
                    mBuffered.RemoveRange(0, used);
                    mReceived.Add(command);
                    switch (command)
                    {
                        case HardwareCommands.BootloaderStatus:
                            ushort version = FirmwareConsts.LockBoardVersion, checksum = FirmwareConsts.LockBoardChecksum;
                            board.Send(EE_CommandWrapper.CreatePacket(HardwareCommands.BootloaderStatusResponse,
                                new[] { mBootMode, (byte)version, (byte)(version >> 8), (byte)checksum, (byte)(checksum >> 8), (byte)checksum, (byte)(checksum >> 8) }));
                            break;
                        case HardwareCommands.BootloaderExecute:
                            mBootMode = 0;
                            board.Drop();
                            break;
                        default:
                            board.Send(EE_CommandWrapper.CreatePacket(HardwareCommands.responseReceivedSuccess, new byte[] { (byte)command, 0 }));
                            break;
                    }
                }
            }
        }

        [Fact]
        public void LegacyLockBoardIsBroughtUpAfterThePiBootloaderFindsIt()
        {
            var hal = new HwAbstractionLayer();
            var shutDown = new TaskCompletionSource<CommandResults>();
            using (var board = new LoopbackBoard(0, OnBoardReceived))
            {
                HardwareSocket.PortOffset = board.Port - LOCK_BOARD_PORT;
                try
                {
                    var parameters = new WcfDeviceParameters { RechargeableHardwareConfig = BatteryControlConfig.Disabled, LockDelayCount = 300, UnlockDelayCount = 400 };
                    var broughtUp = new TaskCompletionSource<ConditionInfo>();
                    hal.GetInitializer(parameters, new WcfConfig()).Start(result => broughtUp.TrySetResult(result));

                    Assert.True(SpinWait.SpinUntil(() => hal.SetSystemModeInterface != null, TimeSpan.FromSeconds(60)), "no lock board brought up");
                    Assert.IsType<ToolControlDevice.Hardware.LockBoard.LockBoardHW>(hal.SetSystemModeInterface);
                    lock (mBuffered)
                        Assert.Equal(new List<HardwareCommands> { HardwareCommands.BootloaderStatus, HardwareCommands.BootloaderStatus, HardwareCommands.BootloaderExecute,
                            HardwareCommands.BootloaderStatus, HardwareCommands.SET_LOCK_DELAYS }, mReceived);
                    // The cameras (there are none) end the bring-up.
                    Assert.True(broughtUp.Task.Wait(TimeSpan.FromSeconds(60)), "bring-up did not finish");
                }
                finally
                {
                    hal.Shutdown(0, false, result => shutDown.TrySetResult(result));
                }
                Assert.True(shutDown.Task.Wait(TimeSpan.FromSeconds(30)), "no shutdown");
                Assert.Equal(CommandResults.Success, shutDown.Task.Result);

                // Once the HAL is shut down nothing of the bring-up connects again, even after the board restarts
                // (a link is retried every 3 s).
                int connections = board.Connections;
                board.Drop();
                Thread.Sleep(4000);
                Assert.Equal(connections, board.Connections);
            }
        }
    }
}
