/*
 * Opens locker doors one at a time and drives the door LEDs, sending every command through the
 * tool-return hardware's door control interface. OpenDoorsAndMonitor combines a door highlighter
 * overlay, a user error reporter, a DoorMonitor polling all latch addresses and OpenDoors. As a
 * result, one caller callback receives updates from both the opening sequence and the polling
 * loop. Each sequence is asynchronous: the next command is sent from the completion callback of
 * the previous one, and the final step invokes the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlGUI.Shared;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public static class DoorOperations
    {
        /// <summary>
        /// Throws an EquipmentNotConnected ToolControlException when the hardware interface is not
        /// a ToolReturnHardware, so every public method here fails the same way without that
        /// hardware.
        /// </summary>
        private static void SendCommand(IDeviceInfo info, IHardwareCommandProvider provider)
        {
            if (info.HardwareLayer.HardwareInterface is ToolReturnHardware)
            {
                ((ToolReturnHardware)info.HardwareLayer.HardwareInterface).HardwareLayer.DoorControlInterface.SendCommandToDevice(provider);
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.EquipmentNotConnected, ConditionLocations.Tcm, null));
            }
        }

        public static void OpenDoorAndMonitor(IDeviceInfo info, int doorAddress, string waitMessage,
                                              List<FxDoorOperationCancelReasons> selectableErrors,
                                              Action<ConditionCodes> callback, string doorOpenGiveUpTextOverride = null)
        {
            // Returning false stops the monitor, whichever source the update came from. The
            // caller's callback gets the user-reported condition once an update reports success or
            // any condition other than None; returning true keeps waiting.
            OpenDoorsAndMonitor(info, new List<int> { doorAddress }, waitMessage, (update, _) =>
            {
                if (update.TaskSuccessful || update.UserReportedCondition != ConditionCodes.None)
                {
                    callback(update.UserReportedCondition);
                    return false;
                }
                else
                {
                    return true;
                }
            }, selectableErrors, null, doorOpenGiveUpTextOverride);
        }

        public static DoorMonitor OpenDoorsAndMonitor(IDeviceInfo info, List<int> doorAddresses, string waitMessage,
                                                      Func<DoorMonitorUpdateInfo, ItemHighlighterVM, bool> updateCallback,
                                                      List<FxDoorOperationCancelReasons> selectableErrors,
                                                      List<LegendItem> legendItems = null, string doorOpenGiveUpTextOverride = null)
        {
            // Declared before the local function that uses it and assigned before OpenDoors
            // starts, so open-sequence updates find a monitor to read and cancel.
            DoorMonitor doorMonitor = null;

            // Called when a latch is opened or an open error occurs
            void openUpdateCallback(DoorMonitorUpdateInfo openUpdate)
            {
                // Forces the first constructor argument to false, so the opening sequence's
                // completion is passed on with the same first value as its progress updates. The
                // monitor sets that value from AllDoorsClosedAndStable instead.
                var update = new DoorMonitorUpdateInfo(false, openUpdate.OpenDoors, openUpdate.UserReportedError);
                if (!updateCallback(update, doorMonitor.DoorHighlighterVM))
                {
                    doorMonitor.Cancel();
                }
            }

            var userErrorReporter = new FxUserErrorReportingVM(info, selectableErrors);

            // The highlighter's diagnostics action opens the user error options, and the monitor
            // picks up the selection on its next poll.
            var doorHighlighterVM = new ItemHighlighterVM(info, doorAddresses, waitMessage, true, legendItems, () =>
            {
                // Call back into the user error reporter to allow the user to select the cause of any door failures
                userErrorReporter.ShowUserErrorReportingOptions();
            });
            doorHighlighterVM.Launch();

            // The monitor polls every configured item with an addressable latch, not only the
            // doors being opened. With no tool-return setup the list is empty.
            var addresses = info.DeviceParameters?.ToolReturnSetup?.GetListOfModuleItems()
                                .Where(item => item.ItemType.HasAddressableLatch())
                                .Select(item => item.Address)
                                .ToList()
                            ?? new List<int>(0);

            doorMonitor = new DoorMonitor(cmd => { SendCommand(info, cmd); }, userErrorReporter,
                                          doorHighlighterVM, addresses, updateCallback);

            // Opening starts after the monitor is already polling, so the caller may receive
            // monitor and opening updates interleaved, from different threads.
            OpenDoors(info, doorAddresses, openUpdateCallback, doorOpenGiveUpTextOverride ?? GUIStrings.FxDoorOpenFailedErrorMessage);

            return doorMonitor;
        }

        public static void OpenDoors(IDeviceInfo info, List<int> addressesToOpen, Action<DoorMonitorUpdateInfo> updateCallback,
                                              string doorOpenGiveUpText = null)
        {
            // The queue head is the door being opened or next to open. A door leaves the queue
            // only after its open command succeeds.
            Queue<int> waitingForOpenCommand = new Queue<int>(addressesToOpen);

            // Null means no open command is outstanding, so the next successful callback must not
            // dequeue anything.
            int? waitingForDoorOpen = null;

            void OpenDoorsUpdateCallback(CommandResults result = CommandResults.Success)
            {
                if (result != CommandResults.Success)
                {
                    // On failure the queue keeps the failed door at its head. Retry clears
                    // waitingForDoorOpen and re-enters with Success, which skips the dequeue and
                    // sends the same door again. Cancel reports
                    // FxDoorOperationCancelReasons.Cancel, after showing a message overlay when
                    // give-up text is set.
                    var deviceOverlay = new DialogOverlayVM($"{GUIStrings.OpenError}: {GUIStrings.Door} {waitingForDoorOpen}", info, retry =>
                    {
                        Log.Write($"Failed to open door {waitingForDoorOpen}: {result}.  User response to retry: {retry}");
                        if (retry)
                        {
                            waitingForDoorOpen = null;
                            OpenDoorsUpdateCallback();
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(doorOpenGiveUpText))
                            {
                                Task.Run(() => updateCallback(new DoorMonitorUpdateInfo(false, null, FxDoorOperationCancelReasons.Cancel)));
                            }
                            else
                            {
                                new MessageOverlayVM(doorOpenGiveUpText, info, () => 
                                    updateCallback(new DoorMonitorUpdateInfo(false, null, FxDoorOperationCancelReasons.Cancel))).Launch();
                            }
                            
                        }
                    }, GUIStrings.Retry, GUIStrings.Cancel);
                    deviceOverlay.Launch();
                }
                else
                {
                    Task.Run(() =>
                    {
                        // If this is just coming back from opening a door, remove the door
                        if (waitingForDoorOpen != null)
                        {
                            waitingForOpenCommand.Dequeue();
                        }

                        // Anything else to open?
                        if (waitingForOpenCommand.Count() > 0)
                        {
                            // Example: for doors [3, 5], the first pass reports [] and opens 3.
                            // Its success dequeues 3, reports [3] and opens 5. The next success
                            // empties the queue and reports completion with [3, 5].
                            waitingForDoorOpen = waitingForOpenCommand.Peek();
                            
                            // Reports the doors opened so far: all requested addresses not still
                            // queued. Except also drops duplicates.
                            updateCallback(new DoorMonitorUpdateInfo(false, addressesToOpen.Except(waitingForOpenCommand).ToList()));
                            SendCommand(info, new OpenLatchCommand(waitingForDoorOpen.Value, OpenDoorsUpdateCallback, 4));
                        }
                        else
                        {
                            updateCallback(new DoorMonitorUpdateInfo(true, addressesToOpen));
                        }
                    });
                }
            }

            OpenDoorsUpdateCallback();
        }

        private static void SetLed(IDeviceInfo info, int? doorAddress, LedStatesDralaNix state, 
                                   Action callback, bool isTop)
        {
            // A null door address is sent as -1 with the final flag set; side 1 is top and 2 is
            // bottom. The callback runs whatever the command result.
            SendCommand(info, new SetLedStateCommand(doorAddress ?? -1, isTop ? 1 : 2, state, result =>
            {
                callback?.Invoke();
            }, doorAddress == null));
        }

        public static void SetAllLeds(IDeviceInfo info, LedStatesDralaNix topState, LedStatesDralaNix bottomState,
                                      Action callback)
        {
            // The bottom LED is set from the top command's callback, so the two commands never
            // overlap.
            SetLed(info, null, topState, () =>
            {
                SetLed(info, null, bottomState, callback, false);
            }, true);
        }

        public static void SetLeds(IDeviceInfo info, int doorAddress, LedStatesDralaNix topState, LedStatesDralaNix bottomState,
                                   Action callback)
        {
            SetLed(info, doorAddress, topState, () =>
            {
                SetLed(info, doorAddress, bottomState, callback, false);
            }, true);
        }

        public static void SetLeds(IDeviceInfo info, List<int> doorAddresses, LedStatesDralaNix topState, LedStatesDralaNix bottomState,
                                   Action callback, LedStatesDralaNix otherDoorsTopState = LedStatesDralaNix.Off,
                                   LedStatesDralaNix otherDoorsBottomState = LedStatesDralaNix.Off)
        {
            // First, set all LEDs to the state for the other doors
            var addressesToSet = new Queue<int>(doorAddresses);
            // Each completion sends the next listed door, so commands run one at a time. An empty
            // list just sets all LEDs and calls back, and a duplicate address is set twice.
            void LedsTurnedOffCallback()
            {
                if (addressesToSet.Count > 0)
                {
                    SetLeds(info, addressesToSet.Dequeue(), topState, bottomState, LedsTurnedOffCallback);
                }
                else
                {
                    callback?.Invoke();
                }
            }

            SetAllLeds(info, otherDoorsTopState, otherDoorsBottomState, LedsTurnedOffCallback);
        }
        
        public static void TurnOffAllLeds(IDeviceInfo info, Action callback)
        {
            SetAllLeds(info, LedStatesDralaNix.Off, LedStatesDralaNix.Off, callback);
        }

        public static void LedIndicateOpenDoor(IDeviceInfo info, int openDoorAddress, Action callback)
        {
            SetAllLeds(info, LedStatesDralaNix.Off, LedStatesDralaNix.Off, () =>
            {
                // All LEDs are turned off first so that only the open door blinks.
                SetLeds(info, openDoorAddress, LedStatesDralaNix.RedFastBlink, LedStatesDralaNix.AmberFastBlink, callback);
            });
        }

        public static void LedIndicateAvailableDoors(IDeviceInfo info, List<int> unavailableDoorAddresses, 
                                                     Action callback)
        {
            // All doors go green first, then each unavailable door is turned amber.
            SetLeds(info, unavailableDoorAddresses, LedStatesDralaNix.AmberSolid, LedStatesDralaNix.AmberSolid, callback, LedStatesDralaNix.GreenSolid, LedStatesDralaNix.GreenSolid);
        }
    }
}
