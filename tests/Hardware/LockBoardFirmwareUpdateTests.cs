using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.LockBoard;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Communication.Sockets;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// The lock board's firmware is checked at bring-up and reprogrammed from the S19 file
    /// in the program data folder, over the board's TCP link.
    /// </summary>
    public class LockBoardFirmwareUpdateTests : IDisposable
    {
        private const ushort NEW_VERSION = 0x0207;
        private const ushort NEW_CHECKSUM = 0xBEEF;

        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "tcd-fw-" + Guid.NewGuid().ToString("N"));
        private readonly List<byte[]> mProgrammedLines = new List<byte[]>();
        private readonly List<int> mBuffered = new List<int>();
        private byte mBootMode = (byte)BootStatusResponse.BootModeStatusValues.SOFTWARE_BOOT;
        private ushort mVersion = 0x0100;
        private ushort mChecksum = 0x1111;

        /// <summary>The lock board's own interface, its socket pointed at the loopback board.</summary>
        private class LoopbackLockBoardInterface : HardwareInterface
        {
            public LoopbackLockBoardInterface(int port)
            {
                AtSocketCreated(new HardwareSocket("Lock board", "127.0.0.1", port, 0x10000, false));
            }
        }

        public LockBoardFirmwareUpdateTests()
        {
            FileTypesLocator.ProgramDataFolderOverride = mFolder;
            var firmware = new FileTypesLocator(FileTypes.FirmwareVersionsFile);
            firmware.CreateDirectoryIfDoesNotExist();
            File.WriteAllText(firmware.FullPath,
                $"<FirmwareVersions>\n  <LockBoardVersion>{NEW_VERSION:X4}</LockBoardVersion>\n  <LockBoardChecksum>{NEW_CHECKSUM:X4}</LockBoardChecksum>\n</FirmwareVersions>\n");
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = null;
            Directory.Delete(mFolder, true);
        }

        private static string S1(ushort address, params byte[] data)
        {
            var bytes = new List<byte> { (byte)(data.Length + 3), (byte)(address >> 8), (byte)address };
            bytes.AddRange(data);
            byte checksum = (byte)~bytes.Aggregate(0, (sum, b) => sum + b);
            return "S1" + string.Concat(bytes.Select(b => b.ToString("X2"))) + checksum.ToString("X2");
        }

        private void WriteImage(params string[] lines)
        {
            var image = new FileTypesLocator(new ToolControlSystem.Wcf.WcfFileTransferRequest { Type = FileTypes.FileType_LockBoardApplication });
            File.WriteAllLines(image.FullPath, new[] { "S00600004844521B" }.Concat(lines).Concat(new[] { "S9030000FC" }));
        }

        /// <summary>The board's bootloader: status, erase, program lines, finalize, execute (then it restarts).</summary>
        private void OnBoardReceived(LoopbackBoard board, byte[] chunk)
        {
            mBuffered.AddRange(chunk.Select(b => (int)b));
            while (true)
            {
                byte[] buffer = mBuffered.Select(b => (byte)b).ToArray();
                int used = EE_CommandWrapper.ParsePacket(buffer, 0, buffer.Length, out _, out HardwareCommands command, out byte[] data);
                if (data == null)
                    return;
                mBuffered.RemoveRange(0, used);
                switch (command)
                {
                    case HardwareCommands.BootloaderStatus:
                        board.Send(EE_CommandWrapper.CreatePacket(HardwareCommands.BootloaderStatusResponse,
                            new[] { mBootMode, (byte)mVersion, (byte)(mVersion >> 8), (byte)mChecksum, (byte)(mChecksum >> 8), (byte)mChecksum, (byte)(mChecksum >> 8) }));
                        break;
                    case HardwareCommands.BootloaderErase:
                        mProgrammedLines.Clear();
                        board.Send(EE_CommandWrapper.CreatePacket(HardwareCommands.BootloaderEraseResponse, new byte[0]));
                        break;
                    case HardwareCommands.BootloaderProgram:
                        if (data.All(b => b == 0) && data.Length == 4)
                        {
                            mVersion = NEW_VERSION;
                            mChecksum = NEW_CHECKSUM;
                        }
                        else
                            mProgrammedLines.Add(data);
                        board.Send(EE_CommandWrapper.CreatePacket(HardwareCommands.BootloaderProgramResponse, new byte[0]));
                        break;
                    case HardwareCommands.BootloaderExecute:
                        mBootMode = 0;
                        board.Drop();
                        break;
                }
            }
        }

        private ConditionInfo RunBootloader()
        {
            using (var board = new LoopbackBoard(0, OnBoardReceived))
            using (var hwInterface = new LoopbackLockBoardInterface(board.Port))
            using (var bootloader = new LockBoardBootloader(hwInterface, new FirmwareVersions()))
            {
                var result = new TaskCompletionSource<ConditionInfo>();
                hwInterface.StartConnecting();
                bootloader.Start(info => result.TrySetResult(info));
                Assert.True(result.Task.Wait(TimeSpan.FromSeconds(60)), "bootloader did not finish");
                return result.Task.Result;
            }
        }

        [Fact]
        public void OutdatedBoardIsProgrammedFromTheS19FileAndBootsTheNewImage()
        {
            WriteImage(S1(0x1000, 0x01, 0x02, 0x03, 0x04), S1(0x1004, 0xA0, 0xB0));

            ConditionInfo result = RunBootloader();

            Assert.Equal(ConditionCodes.ProcessComplete, result.Condition);
            Assert.Equal(new[] { new byte[] { 0x00, 0x10, 0, 0, 0x01, 0x02, 0x03, 0x04 }, new byte[] { 0x04, 0x10, 0, 0, 0xA0, 0xB0 } }, mProgrammedLines);
            Assert.Equal(0, mBootMode);
        }

        [Fact]
        public void VersionsFileWithoutWhitespaceBetweenElementsIsReadWhole()
        {
            File.WriteAllText(new FileTypesLocator(FileTypes.FirmwareVersionsFile).FullPath,
                $"<FirmwareVersions><LockBoardVersion>{NEW_VERSION:X4}</LockBoardVersion><LockBoardChecksum>{NEW_CHECKSUM:X4}</LockBoardChecksum></FirmwareVersions>");
            var versions = new FirmwareVersions();
            Assert.Equal(NEW_VERSION, versions.LockBoardVersion);
            Assert.Equal(NEW_CHECKSUM, versions.LockBoardChecksum);
        }

        [Fact]
        public void RecordWithBadChecksumStopsProgrammingWithFormatInvalid()
        {
            string corrupt = S1(0x1004, 0xA0, 0xB0);
            WriteImage(S1(0x1000, 0x01, 0x02), corrupt.Substring(0, corrupt.Length - 2) + "00");

            ConditionInfo result = RunBootloader();

            Assert.Equal(ConditionCodes.FormatInvalid, result.Condition);
            Assert.Single(mProgrammedLines);
            Assert.Equal(0x0100, mVersion);
        }
    }
}
