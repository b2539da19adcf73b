using System;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Camera view for the position strip step, over the camera's scan rows and its own columns.
    /// A strip found is also put to the caller's check (for instance that it is not in a
    /// neighbouring drawer's place); a strip the check rejects is not valid, and the check's text is
    /// shown.
    /// </summary>
    public class CameraControllerPositionStripVM : CameraController
    {
        private readonly double mFidSpacing;
        private readonly Func<PositionStripFinder, string> mLocationCheck;

        public CameraControllerPositionStripVM(IHardwareCommandExecuter camera, double fidSpacing, IDisplayManagerInfo info,
            Func<PositionStripFinder, string> locationCheck, int lastExposure, int? rowStart, int rowSize)
            : base(camera, info, GetConfig(lastExposure, rowStart, rowSize))
        {
            mFidSpacing = fidSpacing;
            mLocationCheck = locationCheck;
        }

        //---------------------------------------------------------------------------------------------
        private static CameraChipConfigData GetConfig(int lastExposure, int? rowStart, int rowSize)
        {
            var config = new CameraChipConfigData { RowSize = rowSize };
            config.RowStartImageSpace = rowStart;
            if (lastExposure > 0)
            {
                config.ShutterWidth = lastExposure;
            }

            return config;
        }

        //---------------------------------------------------------------------------------------------
        protected override IFinder GetFinder(CalibrationImage calImage)
        {
            var finder = new PositionStripFinder(calImage, mFidSpacing);
            if (finder.IsValid)
            {
                string problem = mLocationCheck?.Invoke(finder);
                if (problem != null)
                {
                    finder.Reject(problem);
                    mUserInstructionsOverride = problem;
                }
            }

            return finder;
        }
    }
}
