/*
 * Turns messages from the portal board's serial interface into events and runs portal commands one
 * at a time. A non-empty poll payload is first published as raw text, then parsed as either a
 * switch-state event or numpad input, and it is also handed to ProcessResponse. Commands enter
 * through SendCommandToDevice. While one is in flight, later ones wait in a FIFO queue guarded by
 * mCommandQueueLock, and the finish callback starts the next one.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Text;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    public class ControlBoard : AbstractHardwareCommandExecutor, INumPadInputEventProvider, IPortalSwitchReadEventProvider, IPortalControlCommandExecutor
    {
        public event Action<string> PollDataReported;

        public event Action<string> NumPadInputEvent;
        
        #region switch states
        
        // the portal board will tell us when switches change state
        public event Action<PortalSwitchStates> SwitchStatesReportedEvent;

        #endregion 

        public ControlBoard(HardwareInterface hwInterface)
            : base(hwInterface, "Portal Control Board", 2)
        {
        }

        protected override void OnHardwareInterfaceMessageReceivedEvent(HardwareCommands command, byte[] payload)
        {
            // Any message that is not a non-empty poll payload skips event parsing and goes only
            // to ProcessResponse; this includes the one-byte ACK/NAK replies to send requests.
            if (command != HardwareCommands.HARDWARE_COMMAND_CBI_POLL_REQUEST || payload == null || payload.Length == 0)
            {
                ProcessResponse(payload);
                return;
            }

            // Every non-empty poll payload is reported as ASCII text before parsing, whether or
            // not it turns out to be an event.
            PollDataReported?.Invoke(Encoding.ASCII.GetString(payload));

            if (payload[0] == HardwareInterface.EVENT_HEADER)                   // Switch state event sequence [0]=0x1A: [1]=0x53: [2]="W": [3]ascii_zero: [4]: ascii_zero: [5]Open:[6]ascii_zero: [7]Closed: [8]ascii_zero: [9]Not Closed
            {
                if (payload.Length == 14 && payload[1]=='S' && payload[2]=='W')
                {
                    // A '0' in position 5 means the light beam is broken; a '1' in position 8
                    // means the front door is closed.
                    bool lbOpen = payload[5] == '0';
                    bool frontDoorClosed = payload[8] == '1';

                    SwitchStatesReportedEvent?.Invoke(new PortalSwitchStates { FrontDoorSwitchIsOpen = !frontDoorClosed, LightBeamSwitchIsBroken = lbOpen});
                }
                else
                {
                    // A payload that starts with the event header but lacks the 14-byte switch
                    // layout is only logged, and no switch event is raised.
                    Log.Write(Encoding.ASCII.GetString((payload)));
                }
            }
            else if (payload[0] != 0x1B &&                                       // Numpad Data Response
                     payload[0] != HardwareInterface.ACTUATE_SOLENOID &&         // Should be the Door Lock Actuation Response 
                     payload.Length >= 4 &&
                     payload[0] == 0x5c && payload[1]=='A' && payload[2] == '!' && payload[3]=='\x1d')
            {
                // The numpad text is whatever follows the four-byte prefix; for example, the
                // prefix followed by "1234" reports "1234".
                NumPadInputEvent?.Invoke(Encoding.ASCII.GetString(payload, 4, payload.Length - 4));
            }
            // Payloads that raised an event are still passed to ProcessResponse afterwards.
            ProcessResponse(payload);
        }

        #region command queue

        public void SendCommandToDevice(AbstractPortalControlCommand portalCommand)
        {
            lock (mCommandQueueLock)
            {
                // While the flag is set, a new command is only queued; it starts later from
                // OnPortalCommandFinished.
                if (mCommandInFlight)
                {
                    Log.Write(Log.Type.WARNING, "Got request send portal command to control board while waiting for" +
                        " previous command response ... queue the command");

                    mCommandQueue.Enqueue(portalCommand);
                    return;
                }
                mCommandInFlight = true;
            }

            // Start runs outside the lock, with OnPortalCommandFinished as its finish callback, so
            // the queue advances when this command's steps complete.
            portalCommand.Start(this, OnPortalCommandFinished);
        }

        private void OnPortalCommandFinished(ConditionInfo result)
        {
            lock (mCommandQueueLock)
            {
                // The flag is cleared before dequeuing so the nested SendCommandToDevice call can
                // claim it again. Monitor locks are reentrant, so taking mCommandQueueLock again
                // on this thread does not block.
                mCommandInFlight = false;

                if (mCommandQueue.Count > 0)
                {
                    SendCommandToDevice(mCommandQueue.Dequeue());
                }
            }
        }

        #endregion

        private bool mCommandInFlight = false;
        private readonly Queue<AbstractPortalControlCommand> mCommandQueue = new Queue<AbstractPortalControlCommand>();
        private readonly object mCommandQueueLock = new object();
    }
}
