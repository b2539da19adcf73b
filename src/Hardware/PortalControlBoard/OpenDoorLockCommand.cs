/*
 * Builds the steps that fire the portal door solenoid. The first step is a send request that must
 * be acknowledged. The second is one frame holding ACTUATE_SOLENOID and two ASCII digit bytes.
 * Unlike the switch query there is no trailing poll, so the last step is the frame, which succeeds
 * only on a one-byte ACK.
 */
using System;
using System.Collections.Generic;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    public class OpenDoorLockCommand : AbstractPortalControlCommand
    {
        public OpenDoorLockCommand(System.Action<ConditionInfo> callback = null)
            : base(ConditionLocations.OpenDoorLockCommand, callback)
        {
            const int TIMEOUT = 2000;

            byte[] actuateSolenoidData = new byte[]
            {
                HardwareInterface.ACTUATE_SOLENOID,
                (byte)'0',                                                      // ignored            
                (byte)'1',                                                      // seconds
            };

            CommandList = new List<IHardwareCommandProvider>
            {
                new RequestCommand(true, TIMEOUT),
                new SendCommand(actuateSolenoidData, TIMEOUT)
             };
        }
        protected override List<IHardwareCommandProvider> CommandList { get; }
    }
}
