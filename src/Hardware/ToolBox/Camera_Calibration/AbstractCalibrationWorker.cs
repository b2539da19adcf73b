/*
 * Runs a camera calibration routine for a set of drawers, one drawer strip at a time, and keeps a
 * text log of calibration data from before and after the run. The constructor builds an ordered
 * task list. Start first reads calibration and dewarp data from every camera into the starting
 * arrays, then DetermineNextStep launches a multi-camera view for the first unfinished task.
 * TaskDone marks that task complete, hands its finders to the subclass through OnTaskDone, and
 * loops back to DetermineNextStep until no task is left, when TasksCompleted is called. Finish
 * reads the camera data again into the final arrays, writes the log, and reports the result
 * through the callback given to Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;
using ToolControlDevice;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlGUI.Shared.SelectorLists;
using System.Drawing;
using Common;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public abstract class AbstractCalibrationWorker
    {

        protected IToolboxHAL mHardware;
        protected Action<ConditionInfo> mCallback;
        protected IDeviceInfo mInfo;
        private readonly string mModeTitle;
        /// <summary>
        /// Ordered list of drawer strips to calibrate; DetermineNextStep always takes the first one
        /// not yet complete.
        /// </summary>
        private readonly List<WorkerTask> mTasks = new List<WorkerTask>();
        protected abstract string Title { get; }
        protected bool mTwoStrips;
        protected StringBuilder mLogInfo = new StringBuilder();
        /// <summary>
        /// These four arrays each have one slot per camera and are indexed by camera id minus one;
        /// a slot stays null when that camera reported nothing usable.
        /// </summary>
        protected CameraCalibrationData[] mStartingCameraCalibrationData;
        protected CalibrationStripDewarpCorrected[] mStartingDewarpCorrected;
        protected CameraCalibrationData[] mFinalCameraCalibrationData;
        protected CalibrationStripDewarpCorrected[] mFinalDewarpCorrected;
        /// <summary>
        /// When true, LogInfo puts the starting calibration and dewarp data at the front of the
        /// log.
        /// </summary>
        private readonly bool mLogStartingInfo;

        protected AbstractCalibrationWorker(string modeTitle, List<int> drawerIds, IDeviceInfo info, IToolboxHAL hardware,
            bool logStartingInfo)
        {
            mModeTitle = modeTitle;
            mInfo = info;
            mHardware = hardware;
            mLogStartingInfo = logStartingInfo;
            // Title is abstract, so a subclass override runs here before that subclass's own
            // constructor body, and it must not rely on fields the subclass sets there.
            mLogInfo.AppendLine(Title + ": Drawer IDs = " + string.Join(",", drawerIds));
            // The count of calibration data entries decides the task layout: with 8 entries each
            // drawer gets a left task and a right task; with 4 it gets one full-strip task.
            mTwoStrips = HasTwoStrips(hardware.CameraCalibrationDataSet.Count);
            mTasks = new List<WorkerTask>();
            // Tasks keep the order of drawerIds, and within a drawer the left strip comes before
            // the right.
            foreach (var drawerId in drawerIds)
            {
                if (mTwoStrips)
                {
                    mTasks.Add(new WorkerTask(drawerId, false, false));
                    mTasks.Add(new WorkerTask(drawerId, true, false));
                }
                else
                {
                    mTasks.Add(new WorkerTask(drawerId, false, true));
                }
            }
        }

        protected abstract List<SoundInfo> GetAudioPrompts(WorkerTask theTask);

        public void Start(Action<ConditionInfo> callback)
        {
            mCallback = callback;
            // The load result is ignored, so the first task is launched even if reading the
            // starting data failed.
            LoadStartingCalibrationData(result => DetermineNextStep());
        }

        protected virtual bool HasTwoStrips(int numCameras)
        {
            return numCameras > 4;
        }

        protected virtual int[] GetCameraIds(bool isRightStrip)
        {
            // A full-strip task has IsRightStrip false, so it uses the left-strip camera ids.
            return isRightStrip ? CalibrationConstants.CAL_STRIP_RIGHT.CameraIds : CalibrationConstants.CAL_STRIP_LEFT.CameraIds;
        }

        protected virtual string GetInstructions(WorkerTask theTask)
        {
            // For example, the right strip of drawer 3 gives "<Title> - <Drawer> 3 - <Right>",
            // with the words taken from GUIStrings.
            return $"{Title} - {GUIStrings.Drawer} {theTask.DrawerId} - " + (
                theTask.IsFullStrip ? GUIStrings.Full + " " + GUIStrings.Drawer : (
                theTask.IsRightStrip ? GUIStrings.Right : GUIStrings.Left));
        }

        protected abstract void TasksCompleted();
        protected abstract CameraController GetCameraController(int idx, IHardwareCommandExecuter camera,
            int drawerPosition, bool isRightStrip);
        protected abstract void OnTaskDone(WorkerTask task, IEnumerable<IFinder> finders);

        protected virtual List<ScreenObjectSelectorDisplay> GetAdditionalButtons(WorkerTask task)
        {
            // Null means the task view gets no extra buttons; subclasses override this to add
            // some.
            return null;
        }

        protected List<ScreenObjectSelectorDisplay> CreateLegend(List<(string, Color)> legendList)
        {
            // Each legend entry shows its colour. A hidden blank entry is then put at index 0, in
            // front of them.
            var legend = legendList.Select(c =>
                new ScreenObjectSelectorDisplay(c.Item1, null, mInfo.ErrorHandlerFactory, c.Item2, true))
                .ToList();
            legend.Insert(0, new ScreenObjectSelectorDisplay(string.Empty, null, mInfo.ErrorHandlerFactory)
            { IsVisible = false });
            return legend;
        }

        protected void DetermineNextStep()
        {
            // Because completed tasks are skipped, calling this again after a success moves on to
            // the next task; with none left the subclass finishes the run.
            var nextTask = mTasks.FirstOrDefault(t => !t.IsComplete);
            if (nextTask == null)
            {
                TasksCompleted();
                return;
            }

            var camIds = GetCameraIds(nextTask.IsRightStrip);
            // The drawer position comes from the first calibration data entry, and DrawerCalData
            // is indexed by DrawerId minus one. Drawer ids are therefore 1-based, and an id of 0
            // or beyond the list throws.
            var drawerPosition = mHardware.CameraCalibrationDataSet.First().DrawerCalData[nextTask.DrawerId - 1].DrawerPosition;
            // idx is the camera's position among the matching cameras, in CameraSetInterface
            // order, not its device id.
            var cameraControllers = mHardware.CameraSetInterface.Where(c => camIds.Contains(c.DeviceId))
                .Select((c, idx) => GetCameraController(idx, c, drawerPosition, nextTask.IsRightStrip)).ToList();
            // Audio prompts are published before the view is launched.
            GetAudioPrompts(nextTask).ForEach(p => mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(p));
            new MultiCameraControllerVM(string.Format("{0}{1}{2} {3}", mModeTitle, Environment.NewLine, GUIStrings.Drawer,
                    nextTask.DrawerId), cameraControllers, mInfo, GetInstructions(nextTask),
                    (result, controller) => TaskDone(result, nextTask, controller), GetAdditionalButtons(nextTask))
                .Launch();
        }

        /// <summary>
        /// Runs on a background task, and errors thrown inside go to mCallback. On success the task
        /// is marked complete before OnTaskDone and DetermineNextStep, so the next lookup skips it.
        /// The next task starts inside the controller's dispose callback, before FinishCommand
        /// runs. On any other result the condition goes to mCallback, the task stays incomplete,
        /// and no further task is launched.
        /// </summary>
        private void TaskDone(ConditionCodes result, WorkerTask task, MultiCameraControllerVM controller)
        {
            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.AbstractCalibrationWorker, mCallback,
                 () =>
                 {
                     if (result == ConditionCodes.SUCCESS)
                     {
                         task.IsComplete = true;
                         OnTaskDone(task, controller.CameraControllers.Select(c => c.ValidFinder));
                         controller.Dispose(() =>
                         {
                             DetermineNextStep();
                             controller.FinishCommand.Execute(null);
                         });
                         return;
                     }

                     var conditionInfo = new ConditionInfo(result, ConditionLocations.AbstractCalibrationWorker, null);
                     mCallback?.Invoke(conditionInfo);
                 });
        }

        private void LoadStartingCalibrationData(Action<ConditionInfo> callback)
        {
            // Arrays are sized by camera count because each slot is filled at camera id minus one,
            // so camera ids must run from 1 to that count.
            mStartingCameraCalibrationData = new CameraCalibrationData[mHardware.CameraSetInterface.Count()];
            mStartingDewarpCorrected = new CalibrationStripDewarpCorrected[mHardware.CameraSetInterface.Count()];
            LoadCalibrationData(mStartingCameraCalibrationData, mStartingDewarpCorrected, callback);
        }

        private void LoadFinalCalibrationData(Action<ConditionInfo> callback)
        {
            mFinalCameraCalibrationData = new CameraCalibrationData[mHardware.CameraSetInterface.Count()];
            mFinalDewarpCorrected = new CalibrationStripDewarpCorrected[mHardware.CameraSetInterface.Count()];
            LoadCalibrationData(mFinalCameraCalibrationData, mFinalDewarpCorrected, callback);
        }

        private void LoadCalibrationData(CameraCalibrationData[] dataArray, CalibrationStripDewarpCorrected[] dewarpArray, Action<ConditionInfo> callback)
        {
            // Builds one command queue per camera. In each queue the calibration data command
            // comes before the dewarp command, because the dewarp response reads the calibration
            // entry the first command stored. The callback is handed to
            // MultiHardwareCommandQueues.
            new MultiHardwareCommandQueues(
                mHardware.CameraSetInterface.Select(cam => new HardwareCommandQueue(cam,
                        ConditionLocations.AbstractCalibrationWorker,
                        new List<IHardwareCommandProvider> { GetCalibrationDataCommand(dataArray),
                            GetCameraDewarpAveragesDataCommand(cam.DeviceId, dewarpArray, dataArray)})).ToList(),
                callback);
        }

        private IHardwareCommandProvider GetCalibrationDataCommand(CameraCalibrationData[] destArray)
        {
            return new ReportCameraCalibrationDataCommand((result, data, callback) =>
                OnReportCameraCalibrationDataCommandResponse(result, data, callback, destArray));
        }

        private void OnReportCameraCalibrationDataCommandResponse(CommandResults result, CameraCalibrationData calibrationData,
            Action<CommandResults> callback, CameraCalibrationData[] destArray)
        {
            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.AbstractCalibrationWorker, mCallback, () =>
            {
                // The entry is stored by the id it reports, not by the camera that was queried. A
                // null report is only logged, and the result is still passed on so the queue goes
                // on.
                if (calibrationData != null)
                    destArray[calibrationData.CameraId - 1] = calibrationData;
                else
                {
                    Log.Write(Log.Type.ERROR, $"No calibration data reported for camera, result: {result}");
                }
                callback?.Invoke(result);
            });
        }

        private IHardwareCommandProvider GetCameraDewarpAveragesDataCommand(int cameraId,
            CalibrationStripDewarpCorrected[] destArray, CameraCalibrationData[] calData)
        {
            return new ReportCameraDewarpAveragesDataCommand((result, dataX, dataY, callback) =>
                OnReportCameraDewarpAveragesDataCommandResponse(result, cameraId, dataX, dataY, callback, destArray, calData));
        }

        private void OnReportCameraDewarpAveragesDataCommandResponse(CommandResults result, int cameraId, 
            double[] dataX, double[] dataY, Action<CommandResults> callback, CalibrationStripDewarpCorrected[] destArray,
            CameraCalibrationData[] calData)
        {
            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.AbstractCalibrationWorker, mCallback, () =>
            {
                // Dewarp data is kept only if this camera's calibration entry was stored by the
                // earlier command and both axes arrived; otherwise the slot stays null and the
                // reason is logged.
                if (calData[cameraId-1] != null && dataX != null && dataY != null)
                {
                    var config = calData[cameraId - 1].CameraChipConfig;
                    // The dewarp offset point is built from the chip config's column start and row
                    // start in image space.
                    destArray[cameraId - 1] = new CalibrationStripDewarpCorrected(cameraId, dataX, dataY, new Point(config.ColumnStart.Value, config.RowStartImageSpace.Value));
                }
                else
                {
                    Log.Write(Log.Type.ERROR, $"Can't use dewarp data for camera {cameraId}, result: {result} {((calData[cameraId - 1] == null) ? "null cal data" : string.Empty)} {(dataX == null ? "null dataX" : string.Empty)} {(dataY == null ? "null dataY" : string.Empty)}");
                }
                callback?.Invoke(result);
            });
        }

        /// <summary>
        /// Runs in the background. It reloads every camera's data into the final arrays, then
        /// writes the full log and passes the load result to mCallback.
        /// </summary>
        protected void Finish()
        {
            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.AbstractCalibrationWorker, mCallback,
            () =>
            {
                LoadFinalCalibrationData(result =>
                {
                    Log.Write(LogInfo());
                    mCallback?.Invoke(result);
                });
            });
        }

        /// <summary>
        /// Builds the log by changing mLogInfo in place, so each call adds the starting and final
        /// sections again. The final arrays are filled only by Finish, so before that they are null
        /// here.
        /// </summary>
        protected string LogInfo()
        {
            if (mLogStartingInfo)
            {
                // Starting entries are inserted at the front of the log in reverse order, so they
                // read in camera order ahead of the task log. Each camera's label lands above its
                // own data. A camera that reported no dewarp data has no entry.
                foreach (var cam in mStartingDewarpCorrected.Where(c => c != null).Reverse())
                {
                    mLogInfo.Insert(0, cam.LogInfo().PrependAllLines("\t"));
                    mLogInfo.Insert(0, $"Starting Dewarp {cam.CameraId}:" + Environment.NewLine);
                }

                // Inserted after the dewarp entries, so the log reads: header, starting
                // calibration data, starting dewarp entries, task log, then the final sections.
                mLogInfo.Insert(0, CameraCalibrationData.LogInfo(mStartingCameraCalibrationData).PrependAllLines("\t") + Environment.NewLine);
                mLogInfo.Insert(0, "Starting Calibration Data:" + Environment.NewLine);
            }

            mLogInfo.AppendLine("Final Calibration Data:");
            mLogInfo.AppendLine(CameraCalibrationData.LogInfo(mFinalCameraCalibrationData).PrependAllLines("\t"));

            foreach (var cam in mFinalDewarpCorrected.Where(c => c != null))
            {
                mLogInfo.AppendLine($"Final Dewarp {cam.CameraId}:");
                mLogInfo.Append(cam.LogInfo().PrependAllLines("\t"));
            }

            return mLogInfo.ToString();
        }

        protected void InvalidateDrawerTrainingAllDrawers()
        {
            // The drawer id -1 is never used, because allDrawers makes the method load every
            // drawer record.
            InvalidateDrawerTraining(-1, true);
        }

        protected void InvalidateDrawerTraining(int drawerId)
        {
            InvalidateDrawerTraining(drawerId, false);
        }

        /// <summary>
        /// Opens a database connection for the call and disposes it afterwards. For each drawer
        /// record it clears both training flags and saves the record with a pending update tagged
        /// with the device location id. A drawer number with no record gives null, which is
        /// skipped.
        /// </summary>
        private void InvalidateDrawerTraining(int drawerId, bool allDrawers)
        {
            using (var con = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                con.Open();
                var dbUpdate = new DrawerDataDb(con);
                var drawerData = allDrawers ? dbUpdate.GetListOfAll() : new List<WcfDrawerData> { dbUpdate.GetByDrawerNumber(drawerId) };
                foreach (var d in drawerData)
                {
                    if (d != null)
                    {
                        d.ValidCameraTraining = false;
                        d.ValidSignatureTraining = false;
                        dbUpdate.UpdateWithPendingUpdate(d, mInfo.EventInfo.DeviceLocationId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One drawer strip to calibrate. IsComplete is the only mutable state, and it is set by
    /// TaskDone on success. A full-strip task has IsRightStrip false.
    /// </summary>
    public class WorkerTask
    {
        public int DrawerId { get; }
        public bool IsRightStrip { get; }
        public bool IsFullStrip { get; }
        public bool IsComplete { get; set; }

        public WorkerTask(int drawerId, bool isRightStrip, bool isFullStrip)
        {
            DrawerId = drawerId;
            IsRightStrip = isRightStrip;
            IsFullStrip = isFullStrip;
        }
    }
}
