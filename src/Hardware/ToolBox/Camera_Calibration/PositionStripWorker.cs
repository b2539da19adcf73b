/*
 * Runs the position strip step of a calibration for one drawer, using the two end cameras as one
 * strip. The base worker drives the capture: it builds a camera controller per end camera, checks
 * each found dot against the neighbouring drawers' stored dot locations, and hands back the
 * finders in OnTaskDone. TasksCompleted then turns the left strip's center into canvas offsets for
 * every camera. It queues drawer data for the end cameras and the offsets for all cameras, and
 * finishes once every queue reports no error. Exposures found here are kept in mLastExposures, an
 * array the caller may pass in and share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// This version of a position strip worker does not support a re-dewarp
    /// and only supports single drawer cals. Re-dewarp will need to be added to
    /// this type of worker in order to support a multi-drawer cal and re-dewarp.
    /// </summary>
    public class PositionStripWorker : AbstractCalibrationWorker
    {
        private readonly bool mIsFullCalibration;
        private readonly int mDrawerId;

        /// <summary>
        /// Set in OnTaskDone and read in TasksCompleted, so the task must be done before tasks
        /// complete.
        /// </summary>
        private PositionStripFinder PositionStripLeft;
        private PositionStripFinder PositionStripRight;

        /// <summary>
        /// One slot per system camera, indexed by DeviceId - 1; only the first and last slots are
        /// written here.
        /// </summary>
        private readonly int[] mLastExposures;

        protected override string Title => GUIStrings.PositionStrip;

        public PositionStripWorker(string modeTitle, bool isFullCalibration, int drawerId,
            IDeviceInfo info, IToolboxHAL hardware, int[] lastExposures = null, bool logStartingInfo = true)
            : base(modeTitle, new List<int> { drawerId }, info, hardware, logStartingInfo)
        {
            mIsFullCalibration = isFullCalibration;
            mDrawerId = drawerId;

            // Without a supplied array, the length comes from the first camera's NumSystemCameras,
            // and every starting exposure is 0.
            mLastExposures = lastExposures ?? new int[hardware.CameraCalibrationDataSet[0].NumSystemCameras];
        }

        /// <summary>
        /// A single strip is used whatever the camera count.
        /// </summary>
        protected override bool HasTwoStrips(int numCameras)
        {
            return false;
        }

        /// <summary>
        /// Camera ids are 1-based: the first id is 1 and the last equals the camera count, so only
        /// the two end cameras take part; isRightStrip is not used.
        /// </summary>
        protected override int[] GetCameraIds(bool isRightStrip)
        {
            return new[] { 1, mHardware.CameraSetInterface.Count() };
        }

        protected override string GetInstructions(WorkerTask theTask)
        {
            return $"{Title} - {GUIStrings.Drawer} {theTask.DrawerId} - {GUIStrings.CalibrationPositionStripInstructions}";
        }

        protected override List<SoundInfo> GetAudioPrompts(WorkerTask theTask)
        {
            return new List<SoundInfo>
            {
                new SoundInfo(SoundFiles.PositionStripLocate, 
                    string.Format(EnumStrings.SoundFiles_PositionStripLocate, theTask.DrawerId), 
                    SoundInfo.PlayOptions.None)
            };
        }

        protected override List<ScreenObjectSelectorDisplay> GetAdditionalButtons(WorkerTask task)
        {
            return CreateLegend(PositionStripFinder.GetDotColorLegend());
        }

        protected override CameraController GetCameraController(int idx, IHardwareCommandExecuter camera, int drawerPosition, bool isRightStrip)
        {
            // Spacing and row start feed the controller's search; the row start comes from the
            // starting calibration data of that camera.
            var fidSpacing = CalibrationConstants.Fid.GetApproximatePixelSpacing(drawerPosition);
            var cameraRowStart = mStartingCameraCalibrationData[camera.DeviceId - 1].CameraChipConfig.RowStartImageSpace;
            // The margin check is bound to this camera's 0-based index, and the last saved
            // exposure for that camera is the starting exposure.
            return new CameraControllerPositionStripVM(camera, fidSpacing, mInfo,
                (finder) => DotLocationMarginCheck(finder, camera.DeviceId - 1),
                mLastExposures[camera.DeviceId - 1],
                cameraRowStart,
                288);
        }

        /// <summary>
        /// Returns null if the dot location is valid, or the string to show in case of error.
        /// </summary>
        private string DotLocationMarginCheck(PositionStripFinder finder, int camIdx)
        {
            // Example: the center found in raw space is 120, the image origin X is 300 and the
            // view column start is 100, so viewCenter is 320.
            int viewCenter = GetPositionStripCenterInViewSpace(finder, camIdx);

            // Captures viewCenter so that both warnings report the current drawer's location next
            // to the conflicting one.
            string GetWarningMessage(int violatingDrawerId, int violatingDrawerDotLocation)
            {
                return $"{GUIStrings.PossibleIncorrectDrawer} " +
                    $"({GUIStrings.CurrentDrawerAbbreviation} {mDrawerId}={viewCenter}; " +
                    $"{GUIStrings.ConflictingDrawerAbbreviation} {violatingDrawerId}={violatingDrawerDotLocation})";
            }

            // The two end cameras look from opposite sides, so dot locations grow in opposite
            // directions across drawers and each comparison is mirrored.
            bool isLeftCam = camIdx == 0;
            // The lowest drawer has no lower neighbour to compare against.
            if (mDrawerId != CalibrationConstants.MINIMUM_DRAWER_NUMBER)
            {
                var idx = mDrawerId - CalibrationConstants.MINIMUM_DRAWER_NUMBER;
                // idx - 1 is the slot of the drawer one below; example: a left camera, a lower
                // drawer at 400 and viewCenter 380 gives 400 >= 380 and a warning naming drawer
                // mDrawerId - 1.
                int smallerDot = mStartingCameraCalibrationData[camIdx].DrawerCalData[idx - 1].DotLocationOffset;
                if (isLeftCam && smallerDot >= viewCenter ||
                    !isLeftCam && viewCenter >= smallerDot)
                {
                    return GetWarningMessage(mDrawerId - 1, smallerDot);
                }
            }

            // The upper neighbour is checked only outside a full calibration and only when this is
            // not the last drawer; the lower check runs first, so its warning wins when both fail.
            if (!mIsFullCalibration && mDrawerId != mStartingCameraCalibrationData[camIdx].NumToolboxDrawers)
            {
                var idx = mDrawerId - CalibrationConstants.MINIMUM_DRAWER_NUMBER;
                // idx + 1 is the slot of the drawer one above.
                int largerDot = mStartingCameraCalibrationData[camIdx].DrawerCalData[idx + 1].DotLocationOffset;
                if (isLeftCam && viewCenter >= largerDot ||
                    !isLeftCam && largerDot >= viewCenter)
                {
                    return GetWarningMessage(mDrawerId + 1, largerDot);
                }
            }

            // Null means the location fits between both neighbours and is accepted.
            return null;
        }

        private int GetPositionStripCenterInViewSpace(PositionStripFinder finder, int cameraIdx)
        {
            int handleCenterInRawSpace = finder.CenterXInCalibrationRawSpace;
            int calImageOriginX = finder.CalImage.Origin.X;
            // ColumnStart is nullable and must have a value here, or reading Value throws.
            int calViewColumnStart = mStartingCameraCalibrationData[cameraIdx].CameraChipConfig.ColumnStart.Value;

            // Adding the image origin moves the center from image to sensor columns; subtracting
            // the view's column start moves it into view columns.
            return handleCenterInRawSpace + calImageOriginX - calViewColumnStart;
        }

        protected override void OnTaskDone(WorkerTask task, IEnumerable<IFinder> finders)
        {
            // Every finder must be a PositionStripFinder or the cast throws; with one camera,
            // First and Last return the same finder.
            var allFinders = finders.Select(f => (PositionStripFinder)f);

            PositionStripLeft = allFinders.First();
            PositionStripRight = allFinders.Last();
        }

        protected override void TasksCompleted()
        {
            // Only the end cameras' exposures are refreshed, so the next run starts from these
            // shutter widths.
            mLastExposures[0] = PositionStripLeft.CalImage.ShutterWidth;
            mLastExposures[mLastExposures.Length - 1] = PositionStripRight.CalImage.ShutterWidth;

            InvalidateDrawerTraining(mDrawerId);

            var fidSpacing = mStartingCameraCalibrationData[0]
                .DrawerCalData[mDrawerId - CalibrationConstants.MINIMUM_DRAWER_NUMBER]
                .FidSpacingInPixels;

            // Pairs each camera's starting dewarp result with that camera's Rcp for this drawer,
            // matching them by position in the two lists.
            var dewarpCorrected = mStartingCameraCalibrationData.Select(d =>
                    d.DrawerCalData[mDrawerId - CalibrationConstants.MINIMUM_DRAWER_NUMBER])
                .Select((d, idx) => new CalibrationStripRcpCorrected(mStartingDewarpCorrected[idx], d.Rcp))
                .ToList();

            // Canvas offsets come from the left strip center as seen by camera 0.
            var dotLocationInViewSpace = GetPositionStripCenterInViewSpace(PositionStripLeft, 0);
            // One Offsets array per drawer, taken from camera 0's data.
            var allCamDotLocations = mStartingCameraCalibrationData[0].DrawerCalData
                .Select(d => d.Offsets)
                .ToList();

            // Writes NumSystemCameras generated offsets into this drawer's array, so the full list
            // sent below carries the new values for this drawer and the old values for the others.
            Array.Copy(
                CalibrationStripCanvasOffsetsGenerator.GetCanvasOffsets(dewarpCorrected, dotLocationInViewSpace, fidSpacing).ToArray(),
                allCamDotLocations[mDrawerId - CalibrationConstants.MINIMUM_DRAWER_NUMBER],
                mStartingCameraCalibrationData[0].NumSystemCameras);

            var setCameraDrawerDataCommands = new List<HardwareCommandQueue>();
            int cam = 0;
            foreach (var camera in mHardware.CameraSetInterface)
            {
                mLogInfo.AppendLine($"CameraID = {cam + 1}");

                var commandQueue = new HardwareCommandQueue(camera, ConditionLocations.PositionStripCorrectedFailure);

                // Only the end cameras saw the strip, so only they get new drawer data.
                if (cam == 0 || cam == mHardware.CameraSetInterface.Count() - 1)
                {
                    // The right camera's center is converted with its own index, so its view
                    // column start is used.
                    var viewDotLocation = cam == 0 ? dotLocationInViewSpace : GetPositionStripCenterInViewSpace(PositionStripRight, mHardware.CameraSetInterface.Count() - 1);

                    var fidSpacingForCamera =
                        mStartingCameraCalibrationData[cam]
                        .DrawerCalData[mDrawerId - CalibrationConstants.MINIMUM_DRAWER_NUMBER]
                        .FidSpacingInPixels;

                    var rcp =
                        mStartingCameraCalibrationData[cam]
                        .DrawerCalData[mDrawerId - CalibrationConstants.MINIMUM_DRAWER_NUMBER]
                        .Rcp;

                    mLogInfo.AppendLine($"  {nameof(SetCameraDrawerData)}:");
                    mLogInfo.AppendLine($"      {nameof(mDrawerId)} = {mDrawerId}");
                    mLogInfo.AppendLine($"      fidSpacing = {fidSpacingForCamera}");
                    mLogInfo.AppendLine($"      {nameof(viewDotLocation)} = {viewDotLocation}");
                    mLogInfo.AppendLine($"      rcp = {rcp.LogInfo()}");

                    commandQueue.Commands.Enqueue(new SetCameraDrawerData(
                        mDrawerId,
                        fidSpacingForCamera,
                        viewDotLocation,
                        rcp));

                }

                // Every camera, end or not, receives the canvas offsets for all drawers.
                commandQueue.Commands.Enqueue(new SetCanvasOffsetsCommand(allCamDotLocations));

                setCameraDrawerDataCommands.Add(commandQueue);
                cam++;
            }

            // Runs all camera queues; the callback fires once they are done.
            new MultiHardwareCommandQueues(setCameraDrawerDataCommands, OnCameraCommandsFinished);
        }

        private void OnCameraCommandsFinished(ConditionInfo result)
        {
            // Finish is called only when no condition is reported; on failure this worker does not
            // finish here.
            if (result.Condition == ConditionCodes.None)
            {
                Finish();
            }
        }
    }
}
