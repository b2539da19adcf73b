using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Asks a camera for one raw (Bayer) image of its current calibration window. The reply data is
    /// the image header and pixels that <see cref="CalibrationImage"/> reads.
    /// </summary>
    public class TakeImageCommand : AbstractDataCommandProvider<CalibrationImage>
    {
        /// <summary>A full-sensor image is several megabytes, so the reply may take a while.</summary>
        private const int TAKE_IMAGE_TIMEOUT_MILLISECONDS = 10000;

        /// <summary>Header bytes a calibration image starts with.</summary>
        private const int IMAGE_HEADER_MIN_SIZE = 31;

        private int mCameraId;

        public TakeImageCommand(Action<CommandResults, CalibrationImage, Action<CommandResults>> callback)
            : base(HardwareCommands.CameraTakeImage, callback, TAKE_IMAGE_TIMEOUT_MILLISECONDS)
        {
        }

        /// <summary>The image is tagged with the camera id, the number in "Camera N" of the device name.</summary>
        protected override CalibrationImage ParseData(byte[] responsePayload, int offset)
        {
            if (responsePayload.Length - offset < IMAGE_HEADER_MIN_SIZE)
            {
                throw new ArgumentException("no image in reply");
            }

            var data = new byte[responsePayload.Length - offset];
            Array.Copy(responsePayload, offset, data, 0, data.Length);
            if (DeviceID != null)
            {
                int.TryParse(DeviceID.Substring(DeviceID.LastIndexOf(' ') + 1), out mCameraId);
            }

            return new CalibrationImage(data, mCameraId);
        }
    }
}
