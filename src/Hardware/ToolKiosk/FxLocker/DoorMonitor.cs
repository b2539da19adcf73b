/*
 * Polls the open or closed state of a set of door addresses and reports each reading to a callback
 * until that callback returns false or Cancel is called. The constructor starts polling at once. A
 * local callback runs on the thread pool, updates a count of consecutive all-closed reads and
 * reports the result along with any user-selected error. It then waits 250 ms and sends a
 * GetDoorOpenStatusCommand whose completion calls it again. When polling stops, the door
 * highlighter overlay is hard-cancelled and the user error reporter is cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class DoorMonitor
    {
        private readonly Action<IHardwareCommandProvider> mSendCommand;
        private readonly List<int> mDoorAddressesToMonitor;
        private readonly Func<DoorMonitorUpdateInfo, ItemHighlighterVM, bool> mUpdateCallback;
        public FxUserErrorReportingVM UserErrorReporter;
        /// <summary>
        /// Checked only before each report, so a poll already in flight still completes and then
        /// takes the stop path.
        /// </summary>
        private bool mCancelled;

        public DoorMonitor(Action<IHardwareCommandProvider> sendCommand, FxUserErrorReportingVM userErrorReporter,
                           ItemHighlighterVM doorHighlighterVM, List<int> doorAddressesToMonitor, Func<DoorMonitorUpdateInfo, ItemHighlighterVM, bool> updateCallback)
        {
            mSendCommand = sendCommand;
            UserErrorReporter = userErrorReporter;
            DoorHighlighterVM = doorHighlighterVM;
            mDoorAddressesToMonitor = doorAddressesToMonitor;
            mUpdateCallback = updateCallback;
            Start();
        }

        public ItemHighlighterVM DoorHighlighterVM { get; }

        public void Cancel()
        {
            mCancelled = true;
        }

        public bool AllDoorsClosedAndStable { get; private set; }
        private void Start()
        {
            /// <summary>
            /// Number of times that all the monitored doors reported being closed.
            /// </summary>
            int consecutiveAllClosedReads = 0;

            // The first call passes no door list, so it counts as a not-closed read and resets the
            // state before the first real poll.
            void callback(CommandResults result = CommandResults.Success, List<int> openDoors = null)
            {
                Task.Run(() =>
                {
                    // If the command didn't complete, default to not all closed
                    if (result != CommandResults.Success)
                    {
                        openDoors = null;
                    }

                    // True only for a non-null, empty list. A failed command or the initial call
                    // gives null and falls to the reset branch.
                    if (openDoors?.Count == 0)
                    {
                        // The counter stops at 4. Reads 1 to 4 raise it to 4, so the flag turns
                        // true on the fifth consecutive all-closed read and stays true until a
                        // read shows a door open.
                        if (consecutiveAllClosedReads == 4)
                        {
                            AllDoorsClosedAndStable = true;
                        }
                        else
                        {
                            consecutiveAllClosedReads++;
                        }
                    }
                    else
                    {
                        AllDoorsClosedAndStable = false;
                        consecutiveAllClosedReads = 0;
                    }

                    // Passing true clears the selection, so each user-reported error is delivered
                    // in only one update.
                    var userReportedError = UserErrorReporter?.GetUserReportedError(true) ?? FxDoorOperationCancelReasons.None;

                    if (!mCancelled && mUpdateCallback(new DoorMonitorUpdateInfo(AllDoorsClosedAndStable, openDoors, userReportedError), DoorHighlighterVM))
                    {
                        Thread.Sleep(250);
                        mSendCommand(new GetDoorOpenStatusCommand(mDoorAddressesToMonitor, callback));
                    }
                    else
                    {
                        DoorHighlighterVM.HardCancel();
                        UserErrorReporter?.Cancel();
                    }
                });
            }

            callback();
        }
    }
}
