using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ToolControlDevice.Hardware.CameraBoard
{
    /// <summary>
    /// Health report of one camera board: a run of 3-byte records, a <see cref="CameraHealthCodes"/>
    /// byte followed by a 16-bit little-endian value. The last value of every code is kept.
    /// </summary>
    public class CameraHealthInfo
    {
        /// <summary>Options a camera can run with (the flags of <see cref="CameraHealthCodes.OptionEnableFlags"/>).</summary>
        [Flags]
        public enum CameraOperationalOptions
        {
            None = 0x00,
            ZoomID = 0x01,
        }

        private readonly Dictionary<CameraHealthCodes, int> mValues = new Dictionary<CameraHealthCodes, int>();

        /// <summary>One-based id of the camera that reported.</summary>
        public int CameraId { get; }

        public IReadOnlyDictionary<CameraHealthCodes, int> Values => mValues;

        public CameraOperationalOptions OptionsEnabled => (CameraOperationalOptions)GetValue(CameraHealthCodes.OptionEnableFlags);

        public int FirmwareVersion => GetValue(CameraHealthCodes.FirmwareVersion);

        public int BoardVersion => GetValue(CameraHealthCodes.BoardVersion);

        /// <summary>The camera's serial (part) number, from its low and high words.</summary>
        public long SerialNumber => (long)(uint)GetValue(CameraHealthCodes.SerialNumberLSB) | ((long)GetValue(CameraHealthCodes.SerialNumberMSB) << 16);

        public SyncTestFailureFlags SyncTestFailures => (SyncTestFailureFlags)GetValue(CameraHealthCodes.SyncTestFlags);

        public CameraHealthInfo(int cameraId, byte[] payload, int offset = 0)
        {
            CameraId = cameraId;
            int index = offset;
            // A record cut off at the end of the payload is dropped.
            while (payload != null && index + 3 <= payload.Length)
            {
                var code = (CameraHealthCodes)payload[index];
                mValues[code] = payload[index + 1] | (payload[index + 2] << 8);
                index += 3;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The reported value of the code, 0 when the camera did not report it.</summary>
        public int GetValue(CameraHealthCodes code)
        {
            return mValues.TryGetValue(code, out int value) ? value : 0;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            var sb = new StringBuilder($"Camera {CameraId} health: ");
            foreach (var pair in mValues.OrderBy(p => p.Key))
            {
                sb.Append($"{pair.Key}=0x{pair.Value:X4}; ");
            }

            return sb.ToString();
        }
    }
}
