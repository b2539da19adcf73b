/*
 * Talks to one USB linear actuator through mpusbapi.dll. The constructor opens a write pipe and a
 * read pipe for the given instance, and Dispose closes both. Every request is a three-byte write
 * followed by a three-byte read. Positions are scaled from a percentage of stroke to device units,
 * and VerifyPosition polls feedback until two consecutive readings fall within the accuracy.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Common;

namespace ToolControlDevice.Hardware.DropChute.Actuonix
{
    public class LinearActuatorController : IDisposable
    {
        private int mInstance;

        private const int DP_WRITE = 0; // Data Pipe 0 Selection (out)
        private const int DP_READ = 1;  // Data Pipe 1 Selection  (in)
        private const string DEVICE_VID_PID = "VID_04D8&PID_FC5F";
        private const string ENDPOINT = @"\MCHP_EP1";

        [DllImport("mpusbapi.dll", EntryPoint = "MPUSBGetDLLVersion")]
        private static extern int MPUSBGetDLLVersion();

        [DllImport("mpusbapi.dll", EntryPoint = "_MPUSBGetDeviceCount", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint MPUSBGetDeviceCount(string pVID_PID);

        [DllImport("mpusbapi.dll", EntryPoint = "_MPUSBOpen", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MPUSBOpen(uint instance, string pVID_PID, string pEP, uint dwDir, uint dwReserved);

        [DllImport("mpusbapi.dll", EntryPoint = "_MPUSBRead", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MPUSBRead(int handle, byte[] pData, uint dwLen, out uint pLength, uint dwMilliseconds);

        [DllImport("mpusbapi.dll", EntryPoint = "_MPUSBWrite", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MPUSBWrite(int handle, byte[] pData, uint dwLen, out uint pLength, uint dwMilliseconds);

        [DllImport("mpusbapi.dll", EntryPoint = "_MPUSBReadInt", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MPUSBReadInt(int handle, string pData, uint dwLen, string pLength, uint dwMilliseconds);

        [DllImport("mpusbapi.dll", EntryPoint = "_MPUSBClose", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool MPUSBClose(int handle);

        public LinearActuatorController(int instance)
        {
            mInstance = instance;
            // A handle is positive on success; the read pipe is opened only after the write pipe
            // succeeds.
            mWriteHandle = MPUSBOpen((uint)instance, DEVICE_VID_PID, ENDPOINT, DP_WRITE, DW_RESERVED);
            if (0 < mWriteHandle)
            {
                mReadHandle = mWriteHandle > 0 ? MPUSBOpen((uint)instance, DEVICE_VID_PID, ENDPOINT, DP_READ, DW_RESERVED) : -1;
            }

            // mReadHandle keeps its -1 initializer when the write open failed, so either failure
            // ends in this exception.
            if (0 >= mReadHandle)
            {
                throw new Exception($"Failed to initialize Actuator {mInstance}");
            }

        }

        /// <summary>
        /// MultiControllerControl opens instances 0 through this count minus one.
        /// </summary>
        public static int GetDeviceCount()
        {
            return (int)MPUSBGetDeviceCount(DEVICE_VID_PID);
        }

        /// <summary>
        /// STROKE_LENGTH scales accuracy and MAX_POSITION scales positions, so 100 percent of
        /// stroke maps to 1023.
        /// </summary>
        public const int STROKE_LENGTH = 1024;

        public const int MAX_POSITION = 1023;

        private readonly int mWriteHandle = -1;

        private readonly int mReadHandle = -1;

        private const int DW_RESERVED = 0;

        /// <summary>
        /// SendRequest puts one of these in byte 0 of each request.
        /// </summary>
        private const byte SET_ACCURACY = 0x01;
        private const byte SET_RETRACT_LIMIT = 0x02;
        private const byte SET_EXTEND_LIMIT = 0x03;
        private const byte SET_MOVEMENT_THRESHOLD = 0x04;
        private const byte SET_STALL_TIME = 0x05;
        private const byte SET_PWM_THRESHOLD = 0x06;
        private const byte SET_DERIVATIVE_THRESHOLD = 0x07;
        private const byte SET_DERIVATIVE_MAXIMUM = 0x08;
        private const byte SET_DERIVATIVE_MINIMUM = 0x09;
        private const byte SET_PWM_MAXIMUM = 0x0A;
        private const byte SET_PWM_MINIMUM = 0x0B;
        private const byte SET_PROPORTIONAL_GAIN = 0x0C;
        private const byte SET_DERIVATIVE_GAIN = 0x0D;
        private const byte SET_AVERAGE_RC = 0x0E;
        private const byte SET_AVERAGE_ADC = 0x0F;
        private const byte GET_FEEDBACK = 0x10;
        private const byte SET_POSITION = 0x20;
        private const byte SET_SPEED = 0x21;
        private const byte DISABLE_MANUAL = 0x30;
        private const byte RESET = 0xFF;

        // ----- Public API ---------

        public int SetAccuracy(double percentOfStroke) { return SendRequest(SET_ACCURACY, (int)Math.Round((STROKE_LENGTH * percentOfStroke) / 100)); }
        public int GetFeedback() { return SendRequest(GET_FEEDBACK, 0); }

        /// <summary>
        /// The tolerance is inclusive: target 1023 with accuracy 10 accepts any reading from 1013
        /// up.
        /// </summary>
        public bool IsInRange(int targetPosition, int accuracy, out int actualPosition)
        {
            actualPosition = GetFeedback();
            return accuracy >= Math.Abs(actualPosition - targetPosition);
        }
        public int SetPosition(double percentOfStroke)
        {
            // Example: 100 percent gives 1023, and 50 percent gives round(511.5) = 512 under
            // Math.Round's default rounding to even. The device reply is ignored; the computed
            // target is returned for VerifyPosition.
            int targetPosition = (int)Math.Round((MAX_POSITION * percentOfStroke) / 100);
            SendRequest(SET_POSITION, targetPosition);
            return targetPosition;
        }
        public bool VerifyPosition(int targetPosition, int accuracy, int timeout_ms = 5000)
        {
            GetFeedback();  // Clear any previous result
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            bool wasInRange = false;
            bool didntTimeOut = true;
            int actualPosition = -1;
            // Polls every 100 ms, and success needs two consecutive in-range readings, since an
            // out-of-range reading resets wasInRange. Example with target 1023 and accuracy 10:
            // readings 1010, 1015, 1016 succeed on the third.
            while (stopwatch.ElapsedMilliseconds < timeout_ms)
            {
                if (IsInRange(targetPosition, accuracy, out actualPosition))
                {
                    if (wasInRange)  // Take 2 in range
                    {
                        didntTimeOut = false;
                        break;
                    }
                    wasInRange = true;
                }
                else
                {
                    wasInRange = false;
                }
                Thread.Sleep(100);
            }

            stopwatch.Stop();

            // didntTimeOut is cleared only on success, so true here means the loop ran out of
            // time.
            Log.Write($"Actuator {mInstance} {(didntTimeOut ? "failed to move" : "successfully moved")} to position: \r\n" +
                         $"    target={targetPosition}, actual={actualPosition}, accuracy={accuracy}");

            return !didntTimeOut;
        }

        private int SendRequest(byte command, int data)
        {
            // Byte 0 is the command and bytes 1-2 are data.GetByte(0) and GetByte(1). The reply
            // overwrites the same buffer and is read as byte 1 plus byte 2 shifted left eight
            // bits.
            var pCommand = new byte[3];
            pCommand[0] = command;
            pCommand[1] = data.GetByte(0);
            pCommand[2] = data.GetByte(1);
            uint len;

            // Each transfer waits up to 1000 ms; a non-positive return from either one throws
            // instead of returning a value.
            if (0 < MPUSBWrite(mWriteHandle, pCommand, 3, out len, 1000) &&
                0 < MPUSBRead(mReadHandle, pCommand, 3, out len, 1000))
            {
                return (pCommand[2] << 8) + pCommand[1];
            }

            throw new Exception($"Actuator {mInstance} Comm Failure: cmd={command}, data={data}");
        }

        public void Dispose()
        {
            MPUSBClose(mWriteHandle);
            MPUSBClose(mReadHandle);
        }
    }
}
