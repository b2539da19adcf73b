/*
 * Runs the calibration-strip step for one drawer. Per-camera controllers capture the strip, and
 * each finished task stores its finders for the left or right strip. Once all tasks complete, a
 * CalibrationStripAnalyzer is built, and its column starts, colour gains, dewarp tables, fid
 * spacings, Rcps and canvas offsets are sent to the cameras. The constructor flags pick which
 * results are sent: full calibration, white balance only, or Rcp only. The worker finishes only
 * when the per-camera command queues report no error, and measured exposures are written back into
 * an array that later workers can share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlDevice.Properties;
using ToolControlGUI;
using ToolControlDevice.Hardware.CameraBoard;
using Common;
using LocalizedEnums = ToolControlSystem.LocalizedEnums;

// ReSharper disable once CheckNamespace
namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class CalibrationStripWorker : AbstractCalibrationWorker
    {
        private readonly int mDrawerId;
        private readonly bool mDoWhiteBalance;
        private readonly bool mDoDewarpAndColumnStarts;
        private readonly bool mDoRcp;
        /// <summary>
        /// Finders from the last completed left-strip and right-strip tasks; the right list stays
        /// null when no right-strip task ran.
        /// </summary>
        private  List<CalibrationStripFinder> CalibrationStripLeft;
        private  List<CalibrationStripFinder> CalibrationStripRight;

        /// <summary>
        /// Starting exposure per camera, indexed by device id minus one. When the caller passes an
        /// array, TasksCompleted writes into it, so workers sharing it carry exposures forward.
        /// </summary>
        private readonly int[] mLastExposures;

        /// <summary>
        /// WhiteBalance shows only in white-balance-only mode; both other modes include the Rcp
        /// step.
        /// </summary>
        protected override string Title
        {
            get
            {
                if (mDoRcp)
                    return GUIStrings.CalibrationStrip;
                if (mDoWhiteBalance)
                    return GUIStrings.WhiteBalance;
                return GUIStrings.CalibrationStrip;
            }
        }

        /// <summary>
        /// Full calibration enables all three steps and takes precedence over whiteBalanceOnly;
        /// with neither flag, only the Rcp step runs.
        /// </summary>
        public CalibrationStripWorker(string modeTitle, int drawerId, IDeviceInfo info, IToolboxHAL hardware, bool fullCalibration = false, 
            bool whiteBalanceOnly = false, int[] lastExposures = null, bool logStartingInfo = true)
            : base(modeTitle, new List<int>{drawerId}, info, hardware, logStartingInfo)
        {
            mDrawerId = drawerId;
            if (fullCalibration)
            {
                mDoWhiteBalance = true;
                mDoDewarpAndColumnStarts = true;
                mDoRcp = true;
            }
            else if (whiteBalanceOnly)
            {
                mDoWhiteBalance = true;
                mDoDewarpAndColumnStarts = false;
                mDoRcp = false;
            }
            else
            {
                mDoWhiteBalance = false;
                mDoDewarpAndColumnStarts = false;
                mDoRcp = true;
            }
            // Without a supplied array every starting exposure is zero, sized to the system camera
            // count of the first calibration data set.
            mLastExposures = lastExposures ?? new int[hardware.CameraCalibrationDataSet[0].NumSystemCameras];
            // Full calibration and white balance are accepted only for drawer 1; other drawers can
            // only run the Rcp step.
            if (fullCalibration || whiteBalanceOnly)
                if (drawerId != 1) throw new ArgumentException("Full calibration or white balance possible only on drawer 1!!!");
        }

        /// <summary>
        /// idx is zero-based while camera ids start at 1. A camera counts as first or last of a
        /// full strip when its id is the minimum or maximum id of the strip being captured, left or
        /// right as chosen by isRightStrip.
        /// </summary>
        protected override CameraController GetCameraController(int idx,  IHardwareCommandExecuter camera, int drawerPosition, bool isRightStrip)
        {
            var immagPixSpacing = CalibrationConstants.Fid.GetApproximatePixelSpacing(drawerPosition);
            int cameraId = idx + 1;
            bool isFirstCameraInFullStrip = cameraId == CalibrationConstants.CAL_STRIP_LEFT.CameraIds.Min() && !isRightStrip ||
                                            cameraId == CalibrationConstants.CAL_STRIP_RIGHT.CameraIds.Min() && isRightStrip;
            bool isLastCameraInFullStrip = cameraId == CalibrationConstants.CAL_STRIP_LEFT.CameraIds.Max() && !isRightStrip ||
                                           cameraId == CalibrationConstants.CAL_STRIP_RIGHT.CameraIds.Max() && isRightStrip;
            var rowStart = mStartingCameraCalibrationData[camera.DeviceId - 1].CameraChipConfig.RowStartImageSpace;
            int? startingColumnForDewarpCalibration = null;
            int? columnCountForDewarpCalibration = null;
            // When column starts are not being recalibrated, the controller is held to the
            // existing column start with a 1280-column width; otherwise both stay null.
            if (!mDoDewarpAndColumnStarts)
            {
                startingColumnForDewarpCalibration = mStartingCameraCalibrationData[camera.DeviceId - 1].CameraChipConfig.ColumnStart;
                columnCountForDewarpCalibration = 1280;
            }

            return new CameraControllerCalibrationStripVM(camera, immagPixSpacing, mInfo, isFirstCameraInFullStrip,
                isLastCameraInFullStrip, mDoWhiteBalance,mLastExposures[camera.DeviceId - 1], rowStart, 288, startingColumnForDewarpCalibration, columnCountForDewarpCalibration);
        }

        /// <summary>
        /// Partial-strip tasks append the side-dots instruction to the base text.
        /// </summary>
        protected override string GetInstructions(WorkerTask theTask)
        {
            if (theTask.IsFullStrip)
                return base.GetInstructions(theTask);
            return base.GetInstructions(theTask) + Environment.NewLine + GUIStrings.CalibrationStripOverSideDots;
        }
        /// <summary>
        /// The full-strip check comes first, so IsRightStrip only chooses between the right and
        /// left prompts for partial strips.
        /// </summary>
        protected override List<SoundInfo> GetAudioPrompts(WorkerTask theTask)
        {
            SoundInfo soundInfo;
            if (theTask.IsFullStrip)
                soundInfo = new SoundInfo(SoundFiles.CalibrationStripPlaceInDrawer, string.Format(LocalizedEnums.EnumStrings.SoundFiles_CalibrationStripPlaceInDrawer, theTask.DrawerId), SoundInfo.PlayOptions.None);
            else if (theTask.IsRightStrip)
                soundInfo = new SoundInfo(SoundFiles.CalibrationStripPlaceInDrawerRight, string.Format(LocalizedEnums.EnumStrings.SoundFiles_CalibrationStripPlaceInDrawer_Right, theTask.DrawerId), SoundInfo.PlayOptions.None);
            else
                soundInfo = new SoundInfo(SoundFiles.CalibrationStripPlaceInDrawerLeft, string.Format(LocalizedEnums.EnumStrings.SoundFiles_CalibrationStripPlaceInDrawer_Left, theTask.DrawerId), SoundInfo.PlayOptions.None);
            return new List<SoundInfo> { soundInfo  };
        }

        protected override List<ScreenObjectSelectorDisplay> GetAdditionalButtons(WorkerTask task)
        {
            return CreateLegend(CalibrationStripFinder.GetDotColorLegend());
        }

        /// <summary>
        /// Every finder must be a CalibrationStripFinder or the cast throws. A later task for the
        /// same side replaces the stored list.
        /// </summary>
        protected override void OnTaskDone(WorkerTask task, IEnumerable<IFinder> finders)
        {
            var finderList = finders.Select(f => (CalibrationStripFinder)f).ToList();            
            if (task.IsRightStrip)
                CalibrationStripRight = finderList;
            else
                CalibrationStripLeft = finderList;
        }
        public CalibrationStripAnalyzer CalStripAnalyzer { get; private set; }
        /// <summary>
        /// Needs a left-strip list and, in every camera's starting data, a row start (plus a column
        /// start when not recalibrating it), since Value throws on a missing one.
        /// </summary>
        protected override void TasksCompleted()
        {
            var camStarts = mStartingCameraCalibrationData.Select(d => d.CameraChipConfig.RowStartImageSpace.Value).ToArray();
            var drawerCanvasOffsetStart = mStartingCameraCalibrationData[0].DrawerCalData[mDrawerId - 1].DotLocationOffset;
            // When dewarp and column starts are recalibrated the analyzer derives them; otherwise
            // it is given the existing dewarp results and column starts.
            if (mDoDewarpAndColumnStarts)
            {                
                CalStripAnalyzer =  new CalibrationStripAnalyzer(camStarts, drawerCanvasOffsetStart, CalibrationStripLeft, CalibrationStripRight);
            }
            else
            {
                var colStart = mStartingCameraCalibrationData.Select(d => d.CameraChipConfig.ColumnStart.Value).ToArray();
                CalStripAnalyzer = new CalibrationStripAnalyzer(camStarts, drawerCanvasOffsetStart, mStartingDewarpCorrected, colStart, CalibrationStripLeft, CalibrationStripRight);
            }

            // One offsets entry per drawer from the first camera's data. Only this drawer's entry
            // is overwritten with the analyzer's canvas offsets, and the whole list is later sent
            // to every camera.
            var offs = mStartingCameraCalibrationData[0].DrawerCalData.Select(d => d.Offsets).ToList();
            Array.Copy(CalStripAnalyzer.CanvasOffsets.ToArray(), offs[mDrawerId - 1], CalStripAnalyzer.CanvasOffsets.Count);

            // Dewarp, column-start or gain changes invalidate training for all drawers; an
            // Rcp-only run invalidates only this drawer.
            if (mDoDewarpAndColumnStarts || mDoWhiteBalance)
                InvalidateDrawerTrainingAllDrawers();
            else if(mDoRcp)
                InvalidateDrawerTraining(mDrawerId);
            var cameraId = 0;
            // Collects one queue per camera, left and right cameras alike.
            var rightSideCameraCommands = new List<HardwareCommandQueue>();
            foreach (var camera in mHardware.CameraSetInterface)
            {
                // Exposure comes from the left strip for the first three cameras or when no right
                // strip was captured. Otherwise it comes from the right strip at cameraId minus
                // the first right id plus 1; for example, with a first right id of 4, cameraId 3
                // maps to right index 0.
                if (CalibrationStripRight == null || cameraId < 3)
                    mLastExposures[cameraId] = CalibrationStripLeft[cameraId].CalImage.ShutterWidth;
                else
                    mLastExposures[cameraId] = CalibrationStripRight[cameraId - CalibrationConstants.CAL_STRIP_RIGHT.CameraIds.First() + 1].CalImage.ShutterWidth;

                mLogInfo.AppendLine($"  CameraID = {cameraId + 1}");
                var cameraCommands = new HardwareCommandQueue(camera, ConditionLocations.CalibrationStrip);
                if (mDoDewarpAndColumnStarts || mDoWhiteBalance)
                {
                    // A fresh config carries only the fields for the enabled steps; it is sent and
                    // then burned.
                    var camConfig = new CameraCalibrationData.CameraChipConfigData();
                    if (mDoDewarpAndColumnStarts)
                    {
                        // Same 1280-column width that the controller uses when column starts are
                        // kept.
                        camConfig.ColumnSize = 1280;
                        camConfig.ColumnStart = CalStripAnalyzer.ColumnStarts[cameraId]; 
                    }

                    if (mDoWhiteBalance)
                    {
                        camConfig.RedGain = (int)Math.Round(CalStripAnalyzer.ColorGains[cameraId].Red);
                        // Gains are rounded to integers, and the single green gain fills both
                        // green channels.
                        camConfig.Green1Gain = (int)Math.Round(CalStripAnalyzer.ColorGains[cameraId].Green);
                        camConfig.Green2Gain = (int)Math.Round(CalStripAnalyzer.ColorGains[cameraId].Green);
                        camConfig.BlueGain = (int)Math.Round(CalStripAnalyzer.ColorGains[cameraId].Blue);
                    }
                    mLogInfo.AppendLine("      SendCalDataCommand: camConfig = " + camConfig.LogInfo());
                    cameraCommands.Commands.Enqueue(new SendCalDataCommand(camConfig));
                    cameraCommands.Commands.Enqueue(new BurnCameraWindowDataCommand());
                }
                if (mDoDewarpAndColumnStarts)
                {
                    mLogInfo.AppendLine("      SendDewarpAveragesDataCommand:");
                    mLogInfo.AppendLine("          DewarpColumns = " + String.Join(",", CalStripAnalyzer.DewarpColumns[cameraId]));
                    mLogInfo.AppendLine("          DewarpRows = " + String.Join(",", CalStripAnalyzer.DewarpRows[cameraId]));
                    cameraCommands.Commands.Enqueue(new SendDewarpAveragesDataCommand(CalStripAnalyzer.DewarpColumns[cameraId], CalStripAnalyzer.DewarpRows[cameraId]));
                }
                if (mDoRcp)
                {
                    var dotLocation = 0;
                    // Only the first and last cameras get a dot location: the old dot offset moved
                    // from the old column start to the new one. For example, offset 100, old start
                    // 50 and new start 60 give 90; other cameras send 0.
                    if (cameraId == 0 || cameraId == mHardware.CameraSetInterface.Count() - 1)
                        dotLocation =
                            (mStartingCameraCalibrationData[cameraId].DrawerCalData[mDrawerId - 1].DotLocationOffset
                                + mStartingCameraCalibrationData[cameraId].CameraChipConfig.ColumnStart.Value)
                            - (CalStripAnalyzer.ColumnStarts[cameraId]);

                    mLogInfo.Append($"      SetCameraDrawerData:");
                    mLogInfo.Append($" {nameof(mDrawerId)} = {mDrawerId},");
                    mLogInfo.Append($" FidSpacingsInDewarpedSpace = {CalStripAnalyzer.FidSpacingsInDewarpedSpace[cameraId]},");
                    mLogInfo.Append($" {nameof(dotLocation)} = {dotLocation},");
                    mLogInfo.AppendLine(" Rcp = " + CalStripAnalyzer.Rcps[cameraId].LogInfo());
                    cameraCommands.Commands.Enqueue(new SetCameraDrawerData(mDrawerId, CalStripAnalyzer.FidSpacingsInDewarpedSpace[cameraId], dotLocation, CalStripAnalyzer.Rcps[cameraId]));
                    // Every camera receives the canvas offsets for all drawers, not only this one.
                    cameraCommands.Commands.Enqueue(new SetCanvasOffsetsCommand(offs));
                }
                rightSideCameraCommands.Add(cameraCommands);
                cameraId++;
            }
            // All queues are handed over together, with OnCameraCommandsFinished as the completion
            // callback.
            new MultiHardwareCommandQueues(rightSideCameraCommands, OnCameraCommandsFinished);            
        }

        /// <summary>
        /// Only a NoError result logs the analyzer and finishes the worker; any other condition
        /// leaves it unfinished here.
        /// </summary>
        private void OnCameraCommandsFinished(ConditionInfo result)
        {
            if(result.Condition == ConditionCodes.NoError)
            {
                mLogInfo.AppendLine("CalStripAnalyzer:");
                mLogInfo.Append(CalStripAnalyzer.LogInfo().PrependAllLines("\t"));
                Finish();
            }
        }
    }
}
