/*
 * Recalibrates one drawer by running a calibration strip worker followed by a position strip
 * worker for that drawer. The drawer id is stored before Start, and PreConditionCheck adds nothing
 * to the base check apart from its own exit location on success.
 */
using System;
using System.Collections.Generic;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// When FID spacing has been deviated too much, but the drawer DotLocationOffset
    /// looks good, we only need to run calibration again.
    /// </summary>
    public class SingleDrawerCalibration : AbstractCalibrator
    {
        protected override ConditionLocations Location { get; } = ConditionLocations.SingleDrawerCalibration;

        public SingleDrawerCalibration(int drawerId, IDeviceInfo info,
            ToolboxHardware toolboxHardware, Action<object> callback)
            : base(info, toolboxHardware, callback)
        {
            // Drawer is set before Start is called; GetWorkers reads Drawer.Value, which throws if
            // Drawer has no value.
            Drawer = drawerId;

            Start();
        }

        public override string PrestartWarning => GUIStrings.SingleDrawerCalibrationPrestartWarning;

        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            // A failing base check is returned unchanged, with its own location.
            var check = AbstractCalibrator.PreConditionCheck(toolboxHardware);
            if (check.Condition != ConditionCodes.None)
            {
                return check;
            }

            return new ConditionInfo(ConditionCodes.None, ConditionLocations.SingleDrawerCal_Exit);
        }

        protected override List<AbstractCalibrationWorker> GetWorkers()
        {
            var equipmentInterface = mToolboxHardware.HardwareLayer;
            var title = GUIStrings.SingleDrawer;

            // Workers run in list order: the calibration strip first, then the position strip.
            return new List<AbstractCalibrationWorker>
            {
                new CalibrationStripWorker(title, Drawer.Value, mInfo, equipmentInterface, false, false, null, true),
                new PositionStripWorker(title, false, Drawer.Value, mInfo, equipmentInterface, null, false)
            };
        }
    }
}
