using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware.ToolKiosk;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlHardware.Communication.Sockets;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// Tool kiosk: hardware bring-up through the kiosk's own initializer against a CBI
    /// board on 127.0.0.1 (a free port, through HardwareSocket.PortOffset), the door monitor's
    /// user-reported reasons and the kiosk simulator's answers to the diagnostics.
    /// </summary>
    public class ToolKioskTests : DeviceDatabaseTest
    {
        private const int CBI_PORT = 10001;

        /// <summary>A frame with doors at the given latch addresses (and a drop chute when asked), the board on loopback.</summary>
        private static WcfDeviceParameters Layout(bool withDropChute, params int[] doorAddresses)
        {
            var items = new List<FxModuleItem> { new FxModuleItem(FxModuleItemTypes.Frame, 0, 0, 4, 24) };
            if (withDropChute)
                items.Add(new FxModuleItem(FxModuleItemTypes.DropChute, 0, 0, 4, 12, 100));
            items.AddRange(doorAddresses.Select((address, i) => new FxModuleItem(FxModuleItemTypes.Door, 0, 12 + i, 4, 1, address)));
            return new WcfDeviceParameters { ToolReturnSetup = new FxSetupInfo { CbiIpAddress = "127.0.0.1", ModuleItems = items } };
        }

        private static T Await<T>(TaskCompletionSource<T> source)
        {
            Assert.True(source.Task.Wait(TimeSpan.FromSeconds(40)), "no result");
            return source.Task.Result;
        }

        private static ConditionInfo BringUp(HwAbstractionLayer hal, WcfDeviceParameters parameters)
        {
            var result = new TaskCompletionSource<ConditionInfo>();
            hal.GetInitializer(parameters).Start(r => result.TrySetResult(r));
            return Await(result);
        }

        [Fact]
        public void BringUpWithoutTheDropChuteScannerEndsWithItsConnectionError()
        {
            var hal = new HwAbstractionLayer();
            ConditionInfo result = BringUp(hal, Layout(true, 1));

            Assert.Equal(ConditionCodes.DeviceConnectionError, result.Condition);
            Assert.Equal(ConditionLocations.DropChuteController, result.Location);
            Assert.Null(hal.DoorControlInterface); // the board is not started after the failure
        }

        [Fact]
        public void BringUpWithLatchesOtherThanTheLayoutHandsTheBoardOnForLatchAssignment()
        {
            var replies = new Dictionary<string, string>
            {
                ["DBG ON"] = "OK\r\n",
                ["FMW"] = "<CBI V01.10>\r\nOK\r\n",
                ["DSC"] = "<Latch 1 Present>\r\n<Latch 2 Present>\r\nOK\r\n",
            };
            using (var board = new LoopbackBoard(0, (b, chunk) =>
            {
                foreach (string line in Encoding.ASCII.GetString(chunk).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    if (replies.TryGetValue(line, out string reply))
                        b.Send(Encoding.ASCII.GetBytes(reply));
            }))
            {
                HardwareSocket.PortOffset = board.Port - CBI_PORT;
                var hal = new HwAbstractionLayer();
                try
                {
                    ConditionInfo result = BringUp(hal, Layout(false, 1, 2, 3));

                    Assert.Equal(ConditionCodes.FxErrorHardwareMismatch, result.Condition);
                    Assert.NotNull(hal.DoorStateChangeInterface);
                    // The board handed on still answers, as latch assignment needs.
                    var installed = new TaskCompletionSource<(CommandResults, List<int>)>();
                    hal.DoorControlInterface.SendCommandToDevice(new GetInstalledLatchNumbersCommand((r, latches) => installed.TrySetResult((r, latches))));
                    var (installedResult, latchNumbers) = Await(installed);
                    Assert.Equal(CommandResults.Success, installedResult);
                    Assert.Equal(new[] { 1, 2 }, latchNumbers);
                }
                finally
                {
                    hal.Shutdown(null);
                    HardwareSocket.PortOffset = 0;
                }
            }
        }

        [Fact]
        public void EachReasonTheWorkflowsOfferMapsToTheConditionTheyTest()
        {
            ConditionCodes Reported(FxDoorOperationCancelReasons reason) =>
                new DoorMonitorUpdateInfo(false, new List<int>(), reason).UserReportedCondition;

            // Drop-off: the bag drawer left open, a cancel, a door that never opened, tags not scanned.
            Assert.Equal(ConditionCodes.Drawer_Request, Reported(FxDoorOperationCancelReasons.Door_Open_User_Cancel));
            Assert.Equal(ConditionCodes.Cancel, Reported(FxDoorOperationCancelReasons.User_Cancel));
            Assert.Equal(ConditionCodes.Tool_Not_Dropped, Reported(FxDoorOperationCancelReasons.Timeout_No_Door_Open));
            Assert.Equal(ConditionCodes.Tags_Not_Scanned, Reported(FxDoorOperationCancelReasons.Timeout_Door_Closed));
            // Delivery and receive: a cancel and a door closed too soon.
            Assert.Equal(ConditionCodes.UserCanceled, Reported(FxDoorOperationCancelReasons.UserCanceled));
            Assert.Equal(ConditionCodes.DoorClosedTooQuickly, Reported(FxDoorOperationCancelReasons.DoorClosedTooQuickly));
            // Bag reload: the drawer left open; closing a door: all closed goes on as a success.
            Assert.Equal(ConditionCodes.ErrorDoorOpenTimeout, Reported(FxDoorOperationCancelReasons.TimedOutWaitingForUserToCloseDoor));
            Assert.Equal(ConditionCodes.None, Reported(FxDoorOperationCancelReasons.AllDoorsClosed));
            // Every other reason offered ends the door wait with an error of its own.
            foreach (var reason in new[]
                     {
                         FxDoorOperationCancelReasons.Faulted_Door, FxDoorOperationCancelReasons.Latch_Failure,
                         FxDoorOperationCancelReasons.ClosingDoorTimeout, FxDoorOperationCancelReasons.OpeningDoorTimeout,
                         FxDoorOperationCancelReasons.Timeout, FxDoorOperationCancelReasons.WrongDoorOpened,
                         FxDoorOperationCancelReasons.DoorConflicted, FxDoorOperationCancelReasons.DoorOpenedWithoutUser,
                     })
                Assert.NotEqual(ConditionCodes.None, Reported(reason));
        }

        [Fact]
        public void TheSimulatorAnswersTheDiagnosticsBoardReads()
        {
            // The simulator's latches come from the door map (FxLockerVM), whose brushes need WPF:
            // only the board-wide reads are reachable under Mono.
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var simulator = new ToolReturnHALMock(new TestDeviceInfo(GuiTypes.Kiosk, Start(DeviceHardwareTypes.ToolKioskExternalTool)), false);

            var canBus = new TaskCompletionSource<(CommandResults, bool)>();
            simulator.SendCommandToDevice(new GetCanBusPowerStatusCommand((CommandResults r, bool anyFault) => canBus.TrySetResult((r, anyFault))));
            Assert.Equal((CommandResults.Success, false), Await(canBus));

            var network = new TaskCompletionSource<(CommandResults, string)>();
            simulator.SendCommandToDevice(new GetTcpParametersCommand((r, parameters) => network.TrySetResult((r, parameters))));
            var (networkResult, networkParameters) = Await(network);
            Assert.Equal(CommandResults.Success, networkResult);
            Assert.Contains("<IP Address ", networkParameters);
        }
    }
}
