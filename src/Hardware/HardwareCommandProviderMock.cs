/*
 * Stands in for the device link. Every command sent is answered on a pool thread after a short
 * delay with a reply chosen by its type. Calibration and drawer-training state live in the
 * instance, so a SendCalDataCommand changes what ReportCameraCalibrationDataCommand later returns.
 * Likewise, a DrawerTrainingStateToggleCommand decides whether and how DefineCameraRoiCommand is
 * checked. MockErrorEvent raises HardwareErrorEvent asynchronously, and commands without a case
 * get two zero bytes.
 */
using System;
using System.Threading.Tasks;
using Common;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;

namespace ToolControlDevice.Hardware
{
    public class HardwareCommandProviderMock : IHardwarCommandExecutorWithErrorEvent, IHardwareCommandExecuter, IDisposable
    {
        public event Action<ConditionInfo> HardwareErrorEvent;

        public void Dispose()
        {
        }

        public int DeviceId { get; }
        /// <summary>
        /// -1 means training mode is off; otherwise it holds the drawer number chosen by the last
        /// toggle, used as a 1-based index.
        /// </summary>
        public int DrawerTrainingNumberTarget { get; set; } = -1;

        public HardwareCommandProviderMock(int deviceId = 0, CameraCalibrationData mockCameraCalData = null)
        {
            DeviceId = deviceId;
            CameraCalDataMock = mockCameraCalData;
        }
        public CameraCalibrationData CameraCalDataMock { get; set; } = null;

        public void SendCommandToDevice(IHardwareCommandProvider provider)
        {
            Task.Run(delegate
            {
                System.Threading.Thread.Sleep(10);
                try
                {
                    MockProviderResponse(provider);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }

                // Finished runs after both a processed reply and a logged exception, so the caller
                // is never left waiting for it.
                provider.Finished();
            });
        }

        public void MockErrorEvent(ConditionInfo errorEvent)
        {
            // Raised on a pool thread; a throwing handler is logged rather than passed back to the
            // caller.
            Task.Run(delegate
            {
                try
                {
                    HardwareErrorEvent?.Invoke(errorEvent);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            });
        }

        private void MockProviderResponse(IHardwareCommandProvider provider)
        {
            switch (provider)
            {
                case SendCalDataCommand _:
                {
                    // Byte 20 flags a shutter width and byte 40 a target intensity. Each value is
                    // little-endian in the two bytes that start two places after its flag, so
                    // bytes 22 and 23 holding 0x10 and 0x02 give 0x0210 = 528. Both updates expect
                    // CameraCalDataMock to be set.
                    var bytes = ((SendCalDataCommand) provider).GetCommandPayload();
                
                    if (bytes[20] == 1)
                    {
                        CameraCalDataMock.CameraChipConfig.ShutterWidth = bytes[23] << 8 | bytes[22];
                    }

                    if (bytes[40] == 1)
                    {
                        CameraCalDataMock.CameraChipConfig.TargetIntensity = bytes[43] << 8 | bytes[42];
                    }

                    System.Threading.Thread.Sleep(100);
                
                    ((SendCalDataCommand) provider).ProcessResponse(new byte[2]);
                    break;
                }
                // Returns the stored mock data, or an empty set tagged with DeviceId when none was
                // given.
                case ReportCameraCalibrationDataCommand _:
                    ((ReportCameraCalibrationDataCommand) provider).ProcessResponse(CameraCalDataMock??new CameraCalibrationData{CameraId = DeviceId}, true);
                    break;
                case ReportCameraDewarpAveragesDataCommand _:
                    ((ReportCameraDewarpAveragesDataCommand) provider).ProcessResponse(null,null, true);
                    break;
                case DrawerTrainingStateToggleCommand _ :
                {
                    var bytes = ((DrawerTrainingStateToggleCommand)provider).GetCommandPayload();
                    // Byte 0 is the drawer. A zero in byte 1 selects that drawer as the training
                    // target, and any other value clears the target.
                    byte drawerNum = bytes[0];
                    if (bytes[1] == 0)
                    {
                        DrawerTrainingNumberTarget = drawerNum;
                    }
                    else
                    {
                        DrawerTrainingNumberTarget = -1;
                    }

                    provider.ProcessResponse( new byte[2]);
                    break;
                }
                case DefineCameraRoiCommand _:
                {
                    var response = HardwareResponseCodes.Success;
                
                    // Without a training target the ROI is rejected; with no mock calibration data
                    // every ROI is accepted unchecked.
                    if (DrawerTrainingNumberTarget == -1)
                    {
                        response = HardwareResponseCodes.TrainingModeOffError;
                    }
                    else if(CameraCalDataMock != null)
                    {
                        // Drawer numbers here, and DeviceId for Offsets below, are used as 1-based
                        // indexes.
                        var data = CameraCalDataMock.DrawerCalData[DrawerTrainingNumberTarget - 1];
                        byte[] bytes = provider.GetCommandPayload();
                        var byteNum = 0;
                        // The header is five little-endian 16-bit fields in this order; afterward
                        // byteNum points at the per-line data.
                        int y = bytes[byteNum++] | bytes[byteNum++] << 8;
                        int scanLength = bytes[byteNum++] | bytes[byteNum++] << 8;
                        int dewarpLeftX = bytes[byteNum++] | bytes[byteNum++] << 8;
                        int lineHeight = bytes[byteNum++] | bytes[byteNum++] << 8;
                        int numLines = bytes[byteNum++] | bytes[byteNum++] << 8;

                        // all-F's for the y coordinate: only the x coordinates are checked for a ROI definition error
                        if (y == 0xFFFF)
                        {
                            // Rounds FidSpacingInPixels*72+64 up to a multiple of 32. A spacing of
                            // 10 gives 784; adding 31 gives 815, which masks to 800.
                            int canvPixelCount = ((int) (data.FidSpacingInPixels * 72) + 64 + 31) & 0xFFE0;
                            // Lines are placed from the right end of the canvas. With 800 pixels
                            // and a scanLength of 100 the left edge is 699, and a lineHeight of 50
                            // puts the right edge at 749, inside bounds.
                            var lineLeftX = canvPixelCount - scanLength - 1;
                            var dewarpX = dewarpLeftX - data.Offsets[DeviceId-1];
                            var lineRightX = lineLeftX + lineHeight;
                            var dewarpRightX = dewarpX + numLines;
                            // In this branch the dewarp span fails only when it lies entirely left
                            // of zero or starts past CanvasWidth.
                            if (lineLeftX < 0 || lineRightX > canvPixelCount ||
                                dewarpRightX < 0 || dewarpX > data.CanvasWidth)
                            {
                                response = HardwareResponseCodes.CameraRoiError;
                            }
                        }
                        else
                        {
                            int canvPixelCount = ((int) (data.FidSpacingInPixels * 72) + 64 + 31) & 0xFFE0;
                            // Here each edge gets a one-pixel margin, and the dewarp span must lie
                            // wholly inside the canvas. In the same example the edges become 698
                            // and 750.
                            var lineLeftX = canvPixelCount - scanLength - 1 - 1;
                            var dewarpX = dewarpLeftX - 1 - data.Offsets[DeviceId-1];
                            var lineRightX = lineLeftX + lineHeight + 2;
                            var dewarpRightX = dewarpX + numLines + 2;
                            if (lineLeftX < 0 || (lineRightX) > canvPixelCount ||
                                dewarpX < 0 || dewarpRightX > data.CanvasWidth)
                            {
                                response = HardwareResponseCodes.CameraRoiError;
                            }
                        }

                        // Every line's segment list is parsed even after an error, and any
                        // offending segment leaves CameraRoiError as the response. numLines also
                        // serves as the dewarp span width in the bounds checks above.
                        for (var i = 0; i < numLines; i++)
                        {
                            int cnt = bytes[byteNum++] | (bytes[byteNum++] << 8);
                            for (var j = 0; j < cnt; j++)
                            {
                                int xStart = bytes[byteNum++] | (bytes[byteNum++] << 8);
                                int xWidth = bytes[byteNum++] | (bytes[byteNum++] << 8);
                                // if xStart + xWidth is beyond the line height, error, we don't want to process that line
                                if ((xStart + xWidth) - 1 > lineHeight || cnt > lineHeight)
                                {
                                    response = HardwareResponseCodes.CameraRoiError;
                                }
                            }
                        }
                    }
                    
                    // The reply is a zero byte followed by the response code.
                    provider.ProcessResponse(new byte[] { 0, (byte)response});
                    break;

                }
                default:
                    provider.ProcessResponse(new byte[2]);
                    break;
            }
        }
    }
}
