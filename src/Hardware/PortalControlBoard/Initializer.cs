/*
 * Brings up the portal control board on a fixed serial port and, if the board answers, publishes
 * it to the HAL. Start's work runs as a ThreadHelper background task. It checks that the port is
 * listed, builds a ControlBoard over a HardwareInterface, and sends a GetSwitchStatesCommand as a
 * liveness probe. Each path through that work ends in FinishProcess, which installs or disposes
 * the board, reports status text and invokes the callback saved by Start.
 */
using Common;
using System;
using System.IO.Ports;
using System.Linq;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Portal;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using GUI = ToolControlSystem.LocalizedText.GUIStrings;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    public class Initializer : IHardwareInitializer
    {
        private const string SERIAL_PORT_NAME = "COM3";

        private System.Action<ConditionInfo> mCallback;
        private ControlBoard mCbiHardware;
        private readonly IPortalHAL mHal;

        public Initializer(IPortalHAL hal)
        {
            mHal = hal;
        }
        
        public event Action<string> StatusUpdated;

        public void Start(System.Action<ConditionInfo> callback)
        {
            ThreadHelper.BackgroundTaskWithErrorCallback(
                ConditionLocations.ControlBoardInitializer,
                FinishProcess,
                () =>
                {
                    mCallback = callback;

                    StatusUpdated?.Invoke($"{GUI.Initializing}: {GUI.ControlBoard}");

                    // GetPortNames lists the serial port names on the machine, and Contains
                    // requires an exact, case-sensitive match.
                    if (!SerialPortIsAvailable(SERIAL_PORT_NAME))
                    {
                        FinishProcess(new ConditionInfo(ConditionCodes.NoCbiCommPortDetected, ConditionLocations.ControlBoardInitializer, SERIAL_PORT_NAME));
                        return;
                    }
                    Log.Write($"Found cbi serial port {SERIAL_PORT_NAME}");
                    WaitForControlBoardResponse();
                });
        }

        
        private void WaitForControlBoardResponse()
        {
            Log.Write("Sending command to read switch states to make sure cbi is responsive");

            StatusUpdated?.Invoke($"{GUI.Waiting}: {GUI.ControlBoard}");

            mCbiHardware = new ControlBoard(new HardwareInterface(SERIAL_PORT_NAME));
            mCbiHardware.SendCommandToDevice(new GetSwitchStatesCommand(OnCbiResponse));
        }

        private void OnCbiResponse(ConditionInfo result)
        {
            Log.Write(result);
            // Any probe failure, whether a timeout or a NAK, is reported as CbiNotResponding, so
            // the original condition survives only in the log line above.
            if (result.Condition == ConditionCodes.NoError)
            {
                FinishProcess(new ConditionInfo(ConditionCodes.NoError, ConditionLocations.ControlBoardInitializer, null));
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.CbiNotResponding, ConditionLocations.ControlBoardInitializer, null));
            }
        }
        
        private void FinishProcess(ConditionInfo result)
        {          
            if (result.Condition == ConditionCodes.NoError)
            {
                // A single board object serves the door, numpad and switch interfaces, so all
                // three share one command queue.
                mHal.DoorControlInterface = mCbiHardware;
                mHal.NumPadInputInterface = mCbiHardware;
                mHal.SwitchReadInterface = mCbiHardware;

                StatusUpdated?.Invoke($"{GUI.Initializing}: {GUI.ControlBoard} {GUI.Complete}");
            }
            else
            {
                Log.Write(Log.Type.ERROR, result.DevInfo());

                StatusUpdated?.Invoke($"{GUI.Initializing}: {GUI.ControlBoard} {GUI.Failed}\n" + result.DevInfo());

                if (mCbiHardware != null)
                {
                    try
                    {
                        // The finally clears the field even if Dispose throws, so the field never
                        // keeps a failed board.
                        mCbiHardware.Dispose();
                    }
                    finally
                    {
                        mCbiHardware = null;
                    }
                }
            }

            // The callback runs on both paths, after the HAL has been updated on success.
            mCallback?.Invoke(result);
        }

        private bool SerialPortIsAvailable(string portName)
        {
            return SerialPort.GetPortNames().Contains(portName);
        }
    }
}
