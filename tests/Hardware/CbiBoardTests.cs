using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.CbiBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlHardware.Communication.Sockets;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// The kiosk's CBI latch board answers DralaNix text commands over TCP port 10001
    /// (here a free port, through HardwareSocket.PortOffset); the board's address comes from the
    /// kiosk preferences, here 127.0.0.1.
    /// </summary>
    public class CbiBoardTests
    {
        private const int CBI_PORT = 10001;

        /// <summary>The board's replies to each command line it receives (unknown lines get none).</summary>
        private static readonly Dictionary<string, string> Replies = new Dictionary<string, string>
        {
            ["DSC"] = "<Latch 1 Present>\r\n<Latch 2 Present>\r\nOK\r\n",
            ["LON 2 3"] = "<Door Open Latch 2>\r\nLON 2 DO\r\n",
            ["LON 7 3"] = "e7 no such latch\r\n",
        };

        private static T Await<T>(TaskCompletionSource<T> source)
        {
            Assert.True(source.Task.Wait(TimeSpan.FromSeconds(30)), "no result");
            return source.Task.Result;
        }

        [Fact]
        public void CommandsGoOverTheSocketAndRepliesEndInTheirResults()
        {
            int latchQueries = 0;
            using (var board = new LoopbackBoard(0, (b, chunk) =>
            {
                foreach (string line in Encoding.ASCII.GetString(chunk).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    if (line == "DSC" && ++latchQueries == 2)
                    {
                        // The second reply arrives with its first byte alone.
                        b.Send(Encoding.ASCII.GetBytes("<"));
                        Thread.Sleep(200);
                        b.Send(Encoding.ASCII.GetBytes(Replies[line].Substring(1)));
                    }
                    else if (Replies.TryGetValue(line, out string reply))
                        b.Send(Encoding.ASCII.GetBytes(reply));
            }))
            {
                HardwareSocket.PortOffset = board.Port - CBI_PORT;
                var hwInterface = new HardwareInterface("127.0.0.1");
                HardwareSocket.PortOffset = 0; // read when the socket is made
                using var cbi = new FxCbiBoard(hwInterface); // the board owns and disposes its interface
                var connected = new TaskCompletionSource<bool>();
                hwInterface.ConnectionChangedEvent += (sender, isConnected) => { if (isConnected) connected.TrySetResult(true); };
                var doorEvents = new List<(int, bool)>();
                cbi.DoorStateChangeEventProvider.DoorStateChangedEvent += (latch, open) => doorEvents.Add((latch, open));
                hwInterface.StartConnecting();
                Await(connected);

                var installed = new TaskCompletionSource<(CommandResults, List<int>)>();
                cbi.SendCommandToDevice(new GetInstalledLatchNumbersCommand((result, latches) => installed.TrySetResult((result, latches))));
                var (installedResult, latchNumbers) = Await(installed);
                Assert.Equal(CommandResults.Success, installedResult);
                Assert.Equal(new[] { 1, 2 }, latchNumbers);
                installed = new TaskCompletionSource<(CommandResults, List<int>)>();
                cbi.SendCommandToDevice(new GetInstalledLatchNumbersCommand((result, latches) => installed.TrySetResult((result, latches))));
                Assert.Equal(new[] { 1, 2 }, Await(installed).Item2);

                var opened = new TaskCompletionSource<CommandResults>();
                cbi.SendCommandToDevice(new OpenLatchCommand(2, result => opened.TrySetResult(result), 3));
                Assert.Equal(CommandResults.Success, Await(opened));
                Assert.Equal(new[] { (2, true) }, doorEvents);

                var refused = new TaskCompletionSource<CommandResults>();
                cbi.SendCommandToDevice(new OpenLatchCommand(7, result => refused.TrySetResult(result), 3));
                Assert.Equal(CommandResults.FatalError, Await(refused));

                var unanswered = new TaskCompletionSource<CommandResults>();
                cbi.SendCommandToDevice(new OpenLatchCommand(9, result => unanswered.TrySetResult(result), 1));
                Assert.Equal(CommandResults.Timeout, Await(unanswered));
            }
        }
    }
}
