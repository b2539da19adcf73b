/*
 * Runs the white strip step of a full calibration over three drawers, starting with the bottom
 * drawer, then drawer two, then the first drawer. For each finished task, the finders are filed
 * into per-camera arrays with one slot per analysed drawer, split into left and right strip lists.
 * Once all tasks are done, a WhiteStripAnalyzer reduces them to corrected row and cut-in values.
 * Each camera is then sent a queue that sets its chip rows, burns the window data and stores the
 * cut-ins, and the worker finishes when the queues end.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class WhiteStripWorker : AbstractCalibrationWorker
    {
        private WhiteStripAnalyzer mWhiteStripAnalyzer;
        private readonly WhiteStripFinder.Settings mWhiteStripFinderSettings;

        /// <summary>
        /// Outer index is the camera's position within its strip, inner index the drawer slot from
        /// OnTaskDone.
        /// </summary>
        private readonly List<WhiteStripFinder[]> mWhiteStripLeft = new List<WhiteStripFinder[]>();
        private readonly List<WhiteStripFinder[]> mWhiteStripRight = new List<WhiteStripFinder[]>();

        /// <summary>
        /// Slot count matches the three drawers returned by GetDrawerIds.
        /// </summary>
        private const int NUM_DRAWERS_ANALYZED = 3;

        protected override string Title => GUIStrings.WhiteStrip;

        public WhiteStripWorker(string modeTitle,
            IDeviceInfo info, IToolboxHAL hardware, bool logStartingInfo = true)
            : base(modeTitle, GetDrawerIds(hardware), info, hardware, logStartingInfo)
        {
            // Finder settings are chosen by device serial number.
            mWhiteStripFinderSettings = WhiteStripFinder.LoadSettings(info.Device.SerialNumber);

            int numCams = mHardware.CameraSetInterface.Count();
            mFinalCameraCalibrationData = new CameraCalibrationData[numCams];

            // This worker analyses first drawer, drawer2, and bottom drawer.
            // Each camera gets an array with a slot per analysed drawer.
            for (int camCount = 0; camCount < 4; camCount++)
            {
                // Four camera slots are made for each strip, whatever numCams is; right lists are
                // added only when the base reports two strips.
                mWhiteStripLeft.Add(new WhiteStripFinder[NUM_DRAWERS_ANALYZED]);
                if (mTwoStrips)
                {
                    mWhiteStripRight.Add(new WhiteStripFinder[NUM_DRAWERS_ANALYZED]);
                }
            }
        }

        /// <summary>
        /// Determine the drawers to execute. Last drawer is worked first.
        /// </summary>
        private static List<int> GetDrawerIds(IToolboxHAL hardware)
        {
            var numDrawers = hardware.CameraCalibrationDataSet[0].NumToolboxDrawers;
            // Order sets the task order: the bottom drawer, then drawer two, then the minimum
            // drawer.
            return new List<int> { numDrawers, CalibrationConstants.TWO_DRAWER_NUMBER, CalibrationConstants.MINIMUM_DRAWER_NUMBER };
        }

        protected override CameraController GetCameraController(int idx, IHardwareCommandExecuter camera, int drawerPosition, bool isRightStrip)
        {
            // The two flags are true only for controller index 0 and index 3 respectively.
            return new CameraControllerWhiteStripVM(camera, drawerPosition, mInfo,
                mWhiteStripFinderSettings, idx == 0, idx == 3);
        }

        protected override string GetInstructions(WorkerTask theTask)
        {
            if (theTask.DrawerId == CalibrationConstants.TWO_DRAWER_NUMBER)
            {
                return $"{base.GetInstructions(theTask)}{System.Environment.NewLine}{GUIStrings.WhiteStripAdditionalInstructions__Drawer2}";
            }

            // Any drawer above TWO_DRAWER_NUMBER, which in this worker's list is the bottom
            // drawer, gets the bottom drawer text.
            if (theTask.DrawerId > CalibrationConstants.TWO_DRAWER_NUMBER)
            {
                return $"{base.GetInstructions(theTask)}{System.Environment.NewLine}{GUIStrings.WhiteStripAdditionalInstructions__BottomDrawer}";
            }

            return base.GetInstructions(theTask);
        }

        protected override List<SoundInfo> GetAudioPrompts(WorkerTask theTask)
        {
            var sounds = new List<SoundInfo>();

            // The first prompt depends on the strip kind; a full strip takes priority over the
            // right or left check.
            if (theTask.IsFullStrip)
            {
                sounds.Add(new SoundInfo(SoundFiles.WhiteStripPlaceInDrawer,
                    string.Format(EnumStrings.SoundFiles_WhiteStripPlaceInDrawer, theTask.DrawerId),
                    SoundInfo.PlayOptions.None));
            }
            else if (theTask.IsRightStrip)
            {
                sounds.Add(new SoundInfo(SoundFiles.WhiteStripPlaceInDrawer_Right,
                    string.Format(EnumStrings.SoundFiles_WhiteStripPlaceInDrawer_Right, theTask.DrawerId),
                    SoundInfo.PlayOptions.None));
            }
            else // Left
            {
                sounds.Add(new SoundInfo(SoundFiles.WhiteStripPlaceInDrawer_Left,
                    string.Format(EnumStrings.SoundFiles_WhiteStripPlaceInDrawer_Left, theTask.DrawerId),
                    SoundInfo.PlayOptions.None));
            }

            // A second prompt is added for drawer two and for drawers above it; other drawers get
            // only the first prompt.
            if (theTask.DrawerId == CalibrationConstants.TWO_DRAWER_NUMBER)
            {
                sounds.Add(new SoundInfo(SoundFiles.WhiteStripPlaceInDrawerOne,
                    null,
                    SoundInfo.PlayOptions.None));
            }
            else if (theTask.DrawerId > CalibrationConstants.TWO_DRAWER_NUMBER)
            {
                sounds.Add(new SoundInfo(SoundFiles.WhiteStripPlaceInBottomDrawer,
                    null,
                    SoundInfo.PlayOptions.None));
            }

            return sounds;
        }

        protected override void OnTaskDone(WorkerTask task, IEnumerable<IFinder> finders)
        {
            var allFinders = finders.Select(f => (WhiteStripFinder)f).ToList();

            // Drawer ids map to slots: 1 gives 0, 2 gives 1, and any id of 3 or more gives 2, so
            // the bottom drawer always lands in the last slot.
            int drawerIdx = System.Math.Min(NUM_DRAWERS_ANALYZED, task.DrawerId) - 1;

            foreach (var finder in allFinders)
            {
                int camId = finder.CameraId;

                if (!task.IsRightStrip)
                {
                    // The camera id minus the strip's first camera id gives that camera's 0-based
                    // position in the strip; a later task for the same drawer and camera
                    // overwrites the slot.
                    mWhiteStripLeft[camId - CalibrationConstants.CAL_STRIP_LEFT.CameraIds[0]][drawerIdx] = finder;
                }
                else
                {
                    mWhiteStripRight[camId - CalibrationConstants.CAL_STRIP_RIGHT.CameraIds[0]][drawerIdx] = finder;
                }
            }
        }

        protected override void TasksCompleted()
        {
            // The analyzer needs every slot filled by the earlier tasks, so it is built only here.
            mWhiteStripAnalyzer = new WhiteStripAnalyzer(mWhiteStripLeft, mWhiteStripRight);

            // We must assume all drawers are invalid
            // if we get to the end and are about to burn.
            InvalidateDrawerTrainingAllDrawers();

            int camIdx = 0;
            List<HardwareCommandQueue> camCommandQueues = new List<HardwareCommandQueue>();
            foreach (var camera in mHardware.CameraSetInterface)
            {
                var queue = new HardwareCommandQueue(camera, ConditionLocations.WhiteStripCamCalDataFailure);

                // The row start is taken from the camera's first corrected entry, and each entry
                // gives a view start 16 rows above its region top.
                var cameraChipConfig =
                    new CameraCalibrationData.CameraChipConfigData
                    {
                        RowSize = 288,
                        RowStartImageSpace = mWhiteStripAnalyzer.Correcteds[camIdx].First().CameraViewRowStart
                    };

                // Commands run in queue order: cal data is sent, then window data is burned, then
                // the cut-ins are set.
                queue.Commands.Enqueue(new SendCalDataCommand(cameraChipConfig));

                queue.Commands.Enqueue(new BurnCameraWindowDataCommand());

                // One top and one bottom cut-in per corrected entry of this camera, in the
                // analyzer's order.
                queue.Commands.Enqueue(new SetCutInValuesCommand(
                    mWhiteStripAnalyzer.Correcteds[camIdx].Select(c => c.TopCutIn).ToArray(),
                    mWhiteStripAnalyzer.Correcteds[camIdx].Select(c => c.BottomCutIn).ToArray()));

                camCommandQueues.Add(queue);
                camIdx++;
            }

            // Finish is called whatever condition the result carries.
            new MultiHardwareCommandQueues(camCommandQueues,
                (result) =>
                {
                    Finish();
                });
        }
    }
}
