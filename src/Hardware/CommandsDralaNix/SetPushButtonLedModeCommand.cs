using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    /// <summary>
    /// Sends PBL with the same state codes as SetLedStateCommand. Unlike that command it accepts
    /// ALL for the LED index and NoChange.
    /// </summary>
    public class SetPushButtonLedModeCommand : AbstractDralaNixCommandProvider
    {
        /// <summary>
        /// use SetLedStateCommand instead of this (updates bulb colors and blink mode simultaneously)
        /// </summary>
        /// <param name="address"></param>
        /// <param name="ledNumber"></param>
        /// <param name="state"></param>
        /// <param name="callback"></param>
        /// <param name="allAddresses"></param>
        /// <param name="allLeds"></param>
        public SetPushButtonLedModeCommand(int address, int ledNumber, LedStatesDralaNix state, Action<CommandResults> callback, bool allAddresses = false, bool allLeds = false)
            :base(callback, true, true, 2000)
        {
            if (!allLeds &&
                ledNumber != 1 && ledNumber != 2)
            {
                throw new ArgumentOutOfRangeException("ledNumber must be 1 or 2 if allLeds is false");
            }
            ValidateLatchAddress(address, allAddresses);

            Payload = $"PBL {(allAddresses ? "ALL" : address.ToString())} {(allLeds ? "ALL" : ledNumber.ToString())} {SetLedStateCommand.LedStateToCommandString(state)}";
        }
    }
}
