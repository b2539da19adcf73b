using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.LockBoard;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.Communication.Sockets;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// The lock board's command executor resends an unanswered command once, except a command
    /// marked not retriable (reboot, system mode), which goes out once and reports Timeout.
    /// </summary>
    public class CommandRetryTests
    {
        private class LoopbackLockBoardInterface : HardwareInterface
        {
            public LoopbackLockBoardInterface(int port)
            {
                AtSocketCreated(new HardwareSocket("Lock board", "127.0.0.1", port, 0x10000, false));
            }
        }

        private static CommandResults Send(LockBoardHW board, AbstractCommandProvider command)
        {
            var result = new TaskCompletionSource<CommandResults>();
            command.ResultsCallback = r => result.TrySetResult(r);
            board.SendCommandToDevice(command);
            Assert.True(result.Task.Wait(15000), "no result");
            return result.Task.Result;
        }

        [Fact]
        public void OnlyRetriableCommandsAreResentWhenTheBoardDoesNotAnswer()
        {
            var received = new List<HardwareCommands>();
            using (var board = new LoopbackBoard(0, (b, chunk) =>
                   {
                       EE_CommandWrapper.ParsePacket(chunk, 0, chunk.Length, out _, out HardwareCommands command, out _);
                       lock (received)
                           received.Add(command);
                   }))
            using (var hwInterface = new LoopbackLockBoardInterface(board.Port))
            {
                hwInterface.StartConnecting();
                Assert.True(SpinWait.SpinUntil(() => hwInterface.Connected, 15000), "not connected");
                var lockBoard = new LockBoardHW(hwInterface);

                Assert.Equal(CommandResults.Timeout, Send(lockBoard, new RebootCommand(null)));
                Assert.Equal(CommandResults.Timeout, Send(lockBoard, new SetLockDelayCommand(400, 300, null)));

                lock (received)
                    Assert.Equal(new List<HardwareCommands> { HardwareCommands.SELF_TEST_MODE_CONTROL, HardwareCommands.SET_LOCK_DELAYS, HardwareCommands.SET_LOCK_DELAYS }, received);
            }
        }
    }
}
