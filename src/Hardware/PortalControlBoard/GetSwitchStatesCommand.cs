/*
 * Builds the three-step exchange that asks the portal board for its switch states. First comes a
 * send request that must be answered with ACK, then a frame carrying REQUEST_SWITCHES, then a poll
 * request whose reply completes the step whatever it holds. Each step gets a 2000 millisecond
 * timeout, and the optional callback receives the queue's final result.
 */
using ToolControlSystem.Enums;
using System.Collections.Generic;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    public class GetSwitchStatesCommand : AbstractPortalControlCommand
    {
        public GetSwitchStatesCommand(System.Action<ConditionInfo> callback = null)
            :base(ConditionLocations.GetSwitchStatesCommand, callback)
        {
            const int TIMEOUT = 2000;

            byte[] channelQueryData = new byte[]
            {
                HardwareInterface.REQUEST_SWITCHES,                                  
            };

            CommandList = new List<IHardwareCommandProvider>
            {
                new RequestCommand(true, TIMEOUT),
                new SendCommand(channelQueryData, TIMEOUT),
                new RequestCommand(false, TIMEOUT),
            };
        }
        protected override List<IHardwareCommandProvider> CommandList { get; }
    }
}
