/*
 * Runs the full calibration as a fixed sequence of workers. Drawer 1 gets a white strip pass, a
 * full calibration-strip pass and a position-strip pass; every further drawer gets a
 * calibration-strip pass and a position-strip pass. The object starts itself as soon as it is
 * constructed.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Enums;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;

// ReSharper disable once CheckNamespace
namespace ToolControlDevice.Hardware.Toolbox
{
    public class FullCalibration : AbstractCalibrator
    {
        protected override ConditionLocations Location { get; } = ConditionLocations.FullCalibration;
        public FullCalibration(IDeviceInfo info, ToolboxHardware toolboxHardware, Action<object> callback)
            : base(info, toolboxHardware, callback)
        {
            Start();
        }

        public override string PrestartWarning => GUIStrings.FullCalibrationPrestartWarning;

        /// <summary>
        /// Adds no checks beyond the base precondition check.
        /// </summary>
        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            return AbstractCalibrator.PreConditionCheck(toolboxHardware);
        }
        /// <summary>
        /// Only drawer 1 gets fullCalibration, since CalibrationStripWorker rejects it anywhere
        /// else, so later drawers run the Rcp step only. All calibration-strip workers share
        /// expoArray, so each starts from the exposures the previous one wrote. The position-strip
        /// workers share a separate array of their own.
        /// </summary>
        protected override List<AbstractCalibrationWorker> GetWorkers()
        {
            var hal = mToolboxHardware.HardwareLayer;
            var expoArray = new int[hal.CameraCalibrationDataSet[0].NumSystemCameras];
            var rightDrawersStripLastPossiblePosition = new int[hal.CameraCalibrationDataSet[0].NumSystemCameras];
            var modeTitle = GUIStrings.Full;

            var workers = new List<AbstractCalibrationWorker>
            {
                new WhiteStripWorker(modeTitle, mInfo, hal, logStartingInfo: true),
                new CalibrationStripWorker(modeTitle,1, mInfo, hal,fullCalibration: true, lastExposures: expoArray, logStartingInfo: false),
                new PositionStripWorker(modeTitle, isFullCalibration: true, drawerId: 1, info: mInfo, hardware: hal, lastExposures: rightDrawersStripLastPossiblePosition,
                    logStartingInfo: true)
            };
            for (int i = 2; i <= hal.CameraCalibrationDataSet[0].NumToolboxDrawers; i++)
            {
                workers.Add(new CalibrationStripWorker(modeTitle, i, mInfo, hal, lastExposures: expoArray, logStartingInfo: false));
                workers.Add(new PositionStripWorker(modeTitle, isFullCalibration: true, drawerId: i, 
                    info: mInfo, hardware: hal, lastExposures: rightDrawersStripLastPossiblePosition, logStartingInfo: true));
            }
            return workers;
        }
    }
}
