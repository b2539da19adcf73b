/*
 * Sets up the battery control board's command executor and its two status sources. The base
 * executor gets the hardware interface, the name "BatteryControl" and a retry count; the
 * constructor then builds a battery status provider and a door status provider, each through the
 * base class's CreateMessageHandler from a factory lambda, and each receiving this executor.
 */
using System.Diagnostics.Eventing.Reader;

using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.Commands;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlHardware.Communication.Commands;
using ToolControlDevice.Hardware.Boot;

namespace ToolControlDevice.Hardware.BatteryControlBoard
{
    public class BatteryControlHW : AbstractHardwareCommandExecutor
    {
        /// <summary>
        /// Retry count handed to the base executor for commands sent to this board.
        /// </summary>
        const int COMMAND_RETRY_ATTEMPTS = 2;

        #region Public Properties

        public BatteryStatusProvider BatteryStatusProvider { get; }
        public DoorStatus.DoorStatusProvider DoorStatusProvider { get; }

        #endregion

        #region Constructors
        public BatteryControlHW(HardwareInterface hwInterface,
            BatteryControlConfig batteryConfig)
            : base(hwInterface, "BatteryControl", COMMAND_RETRY_ATTEMPTS)
        {
            // The config and the trailing true go straight into the battery provider; the door
            // provider gets the raw hardware interface as well as this executor.
            BatteryStatusProvider = CreateMessageHandler(() => new BatteryStatusProvider(this, batteryConfig, true));
            DoorStatusProvider = CreateMessageHandler(() => new DoorStatus.DoorStatusProvider(hwInterface, this));
        }
        #endregion

    }
}
