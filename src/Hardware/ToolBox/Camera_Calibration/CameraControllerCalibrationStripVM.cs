using System;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Camera view for the calibration strip step: the camera takes images of its scan rows, and
    /// each image is searched for the strip. For a new dewarp the images cover the full sensor
    /// width; otherwise they keep the camera's own columns.
    /// </summary>
    public class CameraControllerCalibrationStripVM : CameraController
    {
        private readonly double mApproximateFidSpacing;
        private readonly bool mIsFirstCameraInStrip;
        private readonly bool mIsLastCameraInStrip;
        private readonly bool mDoWhiteBalance;

        /// <param name="approximateFidSpacing">Fid spacing expected at the drawer.</param>
        /// <param name="lastExposure">Shutter width the camera had in the last drawer (0 for none).</param>
        /// <param name="rowStart">Image-space row start of the camera's scan rows.</param>
        /// <param name="startingColumn">Column start to keep; null for the full sensor width.</param>
        /// <param name="columnCount">Columns to keep with <paramref name="startingColumn"/>.</param>
        public CameraControllerCalibrationStripVM(IHardwareCommandExecuter camera, double approximateFidSpacing, IDisplayManagerInfo info,
            bool isFirstCameraInStrip, bool isLastCameraInStrip, bool doWhiteBalance, int lastExposure, int? rowStart, int rowSize,
            int? startingColumn, int? columnCount)
            : base(camera, info, GetConfig(lastExposure, rowStart, rowSize, startingColumn, columnCount))
        {
            mApproximateFidSpacing = approximateFidSpacing;
            mIsFirstCameraInStrip = isFirstCameraInStrip;
            mIsLastCameraInStrip = isLastCameraInStrip;
            mDoWhiteBalance = doWhiteBalance;
        }

        //---------------------------------------------------------------------------------------------
        private static CameraChipConfigData GetConfig(int lastExposure, int? rowStart, int rowSize, int? startingColumn, int? columnCount)
        {
            var config = new CameraChipConfigData
            {
                RowSize = rowSize,
                ColumnStart = startingColumn ?? 0,
                ColumnSize = startingColumn.HasValue ? columnCount ?? CalibrationConstants.VIEW_COLUMN_COUNT : CalibrationConstants.SENSOR_WIDTH,
            };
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
            return new CalibrationStripFinder(calImage, mApproximateFidSpacing, mIsFirstCameraInStrip, mIsLastCameraInStrip);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>With white balance, the gains the strip asks for are shown with each valid image.</summary>
        protected override bool SpecificImageProcessing(IFinder finder, bool adjustmentsAllowed)
        {
            if (mDoWhiteBalance && finder is CalibrationStripFinder stripFinder && stripFinder.IsValid)
            {
                try
                {
                    var gains = new CalibrationStripWhiteBalance(stripFinder).ColorGains;
                    finder.DetailDisplays.Add($"RGB:{gains.Red:0}/{gains.Green:0}/{gains.Blue:0}");
                }
                catch (Exception e)
                {
                    WriteToLog($"White balance not available: {e.Message}");
                }
            }

            return base.SpecificImageProcessing(finder, adjustmentsAllowed);
        }
    }
}
