using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Sets only the cameras' colour gains, from the calibration strip in the top drawer; the
    /// dewarp, view columns and drawer corrections stay.
    /// </summary>
    public class WhiteBalanceOnlyCalibration : AbstractCalibrator
    {
        protected override ConditionLocations Location { get; } = ConditionLocations.OverlayWhiteBallanceOnlyCalibrationButton;

        public WhiteBalanceOnlyCalibration(IDeviceInfo info, ToolboxHardware toolboxHardware, Action<object> callback)
            : base(info, toolboxHardware, callback)
        {
            Drawer = CalibrationConstants.MINIMUM_DRAWER_NUMBER;
            Start();
        }

        public override string PrestartWarning => GUIStrings.ToolboxCalibration + ": " + GUIStrings.WhiteBalance;

        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            return AbstractCalibrator.PreConditionCheck(toolboxHardware);
        }

        protected override List<AbstractCalibrationWorker> GetWorkers()
        {
            return new List<AbstractCalibrationWorker>
            {
                new CalibrationStripWorker(GUIStrings.WhiteBalance, Drawer.Value, mInfo, mToolboxHardware.HardwareLayer, whiteBalanceOnly: true)
            };
        }
    }
}
