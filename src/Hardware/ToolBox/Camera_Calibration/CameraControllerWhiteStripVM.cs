using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Camera view for the white strip step: the camera looks over the full sensor height, since
    /// the scan rows are what is being found. The first and last cameras of a strip look only at
    /// the half of their columns towards the box's middle, the other half seeing the box side.
    /// </summary>
    public class CameraControllerWhiteStripVM : CameraController
    {
        private readonly int mDrawerPosition;
        private readonly WhiteStripFinder.Settings mSettings;

        public CameraControllerWhiteStripVM(IHardwareCommandExecuter camera, int drawerPosition, IDisplayManagerInfo info,
            WhiteStripFinder.Settings settings, bool isFirstCameraInStrip, bool isLastCameraInStrip)
            : base(camera, info, GetConfig(isFirstCameraInStrip, isLastCameraInStrip))
        {
            mDrawerPosition = drawerPosition;
            mSettings = settings;
        }

        //---------------------------------------------------------------------------------------------
        private static CameraChipConfigData GetConfig(bool isFirstCameraInStrip, bool isLastCameraInStrip)
        {
            int columnStart = mConfigDefaults.ColumnStart.Value;
            int columnSize = CalibrationConstants.VIEW_COLUMN_COUNT;
            if (isFirstCameraInStrip != isLastCameraInStrip)
            {
                columnSize /= 2;
                if (isFirstCameraInStrip)
                {
                    columnStart += columnSize;
                }
            }

            var config = new CameraChipConfigData
            {
                RowSize = CalibrationConstants.SENSOR_HEIGHT,
                ColumnStart = columnStart,
                ColumnSize = columnSize,
            };
            config.RowStartImageSpace = -CalibrationConstants.SENSOR_HEIGHT;
            return config;
        }

        //---------------------------------------------------------------------------------------------
        protected override IFinder GetFinder(CalibrationImage calImage)
        {
            return new WhiteStripFinder(calImage, mDrawerPosition, mSettings);
        }
    }
}
