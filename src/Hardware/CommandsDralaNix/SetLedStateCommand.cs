using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    /// <summary>
    /// Sends LED to set one LED's colour and blink mode on one latch or all latches.
    /// </summary>
    public class SetLedStateCommand : AbstractDralaNixCommandProvider
    {
        public int Address { get; }

        public int LedNumber { get; }

        public LedStatesDralaNix LedState { get; }

        public bool AllAddresses { get; }

        public bool AllLeds { get; }

        /// <summary>
        /// Maps an LED state to the three-letter code in the payload; an unmapped value throws
        /// NotImplementedException.
        /// </summary>
        public static string LedStateToCommandString(LedStatesDralaNix ledState)
        {
            // Example: LED nn mm xxx
            //  nn = Address of the device, 1 - 127
            //  mm = LED index 01, 02
            //  xxx = Command to set LED state
            // LED state bulb colors: red, green amber
            // LED state blink states: NOP, OFF, GON (Green On), RON, AON, GFB (Green Fast Blink), RFB, AFB, GSB, RSB, ASB
            switch (ledState)
            {
                case LedStatesDralaNix.NoChange:
                    return "NOP";
                case LedStatesDralaNix.Off:
                    return "OFF";
                case LedStatesDralaNix.GreenSolid:
                    return "GON";
                case LedStatesDralaNix.RedSolid:
                    return "RON";
                case LedStatesDralaNix.AmberSolid:
                    return "AON";
                case LedStatesDralaNix.GreenFastBlink:
                    return "GFB";
                case LedStatesDralaNix.RedFastBlink:
                    return "RFB";
                case LedStatesDralaNix.AmberFastBlink:
                    return "AFB";
                case LedStatesDralaNix.GreenSlowBlink:
                    return "GSB";
                case LedStatesDralaNix.RedSlowBlink:
                    return "RSB";
                case LedStatesDralaNix.AmberSlowBlink:
                    return "ASB";
                default:
                    throw new NotImplementedException(ledState.ToString());
            }
        }

        /// <summary>
        /// updates bulb colors and blink mode simultaneously
        /// </summary>
        /// <param name="address"></param>
        /// <param name="ledNumber"></param>
        /// <param name="state"></param>
        /// <param name="callback"></param>
        /// <param name="allAddresses"></param>
        /// <param name="allLeds"></param>
        public SetLedStateCommand(int address, int ledNumber, LedStatesDralaNix state, Action<CommandResults> callback, bool allAddresses = false, bool allLeds = false)
            : base(callback, true, true, 2000)
        {
            // The firmware rejects ALL for the LED index, so allLeds always throws and the "ALL"
            // branch in the payload is never used.
            if (allLeds)
            {
                throw new NotSupportedException("Firmware does not support ALL mode for LED bulb value");
            }

            if (!allLeds &&
                ledNumber != 1 && ledNumber != 2)
            {
                throw new ArgumentOutOfRangeException("ledNumber must be 1 or 2 if allLeds is false");
            }

            // NoChange maps to NOP, but this command still rejects it.
            if (state == LedStatesDralaNix.NoChange)
            {
                throw new ArgumentException("NoChange is not a valid led state");
            }

            ValidateLatchAddress(address, allAddresses);

            AllAddresses = allAddresses;
            // With allAddresses set, Address holds -1 and the given address is not used.
            Address = allAddresses ? -1 : address;
            AllLeds = allLeds;
            LedNumber = ledNumber;
            LedState = state;

            Payload = $"LED {(allAddresses ? "ALL" : address.ToString())} {(allLeds ? "ALL" : ledNumber.ToString())} {LedStateToCommandString(state)}";
        }
    }
}
