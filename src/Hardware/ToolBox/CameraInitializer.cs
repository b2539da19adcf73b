using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Brings up camera boards: checks (and if needed reflashes) each camera's firmware with the
    /// <see cref="CameraBootloader"/>, then reads its calibration data and health report.
    /// <para>
    /// Set mode (<see cref="CameraInitializer(FirmwareVersions)"/>, used by the toolbox
    /// initializer) starts with the master camera, whose calibration data says how many cameras the
    /// system has, and then brings up the others in order, camera N on slot
    /// <see cref="CameraHardwareSlots.Caboose"/>. The results are
    /// <see cref="InitializedCameraHardwareSet"/>, <see cref="CameraCalibrationDataSet"/> and
    /// <see cref="CameraHealthDataSet"/>, in camera id order; cameras started before a failure stay
    /// in the set so they can be shut down.
    /// </para>
    /// <para>
    /// Single mode (used by the camera configurator) takes one camera whose interface is already
    /// open, boots it and, when asked, reads its data; the interface stays open for the caller after
    /// <see cref="Dispose"/>.
    /// </para>
    /// Each camera has a watchdog, restarted with every progress report of its bootloader (a
    /// firmware update takes a while but keeps reporting): a camera silent for longer than the
    /// timeout ends the run with <see cref="ConditionCodes.CameraUnresponsive"/>. The callback runs
    /// exactly once.
    /// </summary>
    public class CameraInitializer : IHardwareInitializer, IDisposable
    {
        private const int DEFAULT_CAMERA_TIMEOUT_SECONDS = 90;

        private readonly object mLock = new object();
        private readonly FirmwareVersions mFirmwareVersions;
        private readonly bool mIsSingleCamera;
        private readonly bool mReadCameraData;
        private readonly int mCameraTimeoutSeconds;

        private Action<ConditionInfo> mCallback;
        private Action<ConditionInfo, CameraInitializer> mSingleCallback;
        private CameraBootloader mBootloader;
        private Timer mWatchdog;
        private bool mFinished;
        private int mNumSystemCameras;
        private int mCurrentCameraId;
        private CameraHW mCurrentCamera;

        public event Action<string> StatusUpdated;

        /// <summary>Status text with the slot it concerns.</summary>
        public event Action<string, CameraHardwareSlots> StatusUpdatedAlt;

        /// <summary>Cameras brought up, camera id order.</summary>
        public List<CameraHW> InitializedCameraHardwareSet { get; } = new List<CameraHW>();

        /// <summary>Calibration data of each camera brought up, camera id order.</summary>
        public List<CameraCalibrationData> CameraCalibrationDataSet { get; } = new List<CameraCalibrationData>();

        /// <summary>Health report of each camera brought up, camera id order.</summary>
        public List<CameraHealthInfo> CameraHealthDataSet { get; } = new List<CameraHealthInfo>();

        /// <summary>Interface of the camera being (or last) initialized.</summary>
        public HardwareInterface HardwareInterface { get; private set; }

        /// <summary>Slot of the camera being (or last) initialized.</summary>
        public CameraHardwareSlots AssignedCameraSlot => HardwareInterface?.CameraSlot ?? CameraHardwareSlots.Unconfigured;

        //---------------------------------------------------------------------------------------------
        /// <summary>Set mode: finds and initializes all cameras of the toolbox.</summary>
        public CameraInitializer(FirmwareVersions firmwareVersions)
        {
            mFirmwareVersions = firmwareVersions;
            mReadCameraData = true;
            mCameraTimeoutSeconds = DEFAULT_CAMERA_TIMEOUT_SECONDS;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Single mode: initializes the camera behind an open interface.</summary>
        /// <param name="readCameraData">Also read calibration data and health (a camera that has
        /// not been configured yet has none worth reading).</param>
        /// <param name="timeoutSeconds">Time the camera gets to finish.</param>
        public CameraInitializer(FirmwareVersions firmwareVersions, HardwareInterface hardwareInterface, bool readCameraData, int timeoutSeconds)
        {
            mFirmwareVersions = firmwareVersions;
            HardwareInterface = hardwareInterface;
            mIsSingleCamera = true;
            mReadCameraData = readCameraData;
            mCameraTimeoutSeconds = timeoutSeconds > 0 ? timeoutSeconds : DEFAULT_CAMERA_TIMEOUT_SECONDS;
        }

        //---------------------------------------------------------------------------------------------
        public void Start(Action<ConditionInfo> callback)
        {
            mCallback = callback;
            StartRun();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts; the callback also gets this initializer, so one handler can serve several.</summary>
        public void Start(Action<ConditionInfo, CameraInitializer> callback)
        {
            mSingleCallback = callback;
            StartRun();
        }

        //---------------------------------------------------------------------------------------------
        private void StartRun()
        {
            lock (mLock)
            {
                mFinished = false;
            }

            if (mIsSingleCamera)
            {
                mCurrentCameraId = HardwareInterface.CameraSlot == CameraHardwareSlots.Unconfigured ? 0 : (int)HardwareInterface.CameraSlot;
                BootCamera(HardwareInterface);
            }
            else
            {
                // The master reports the number of cameras; until then only it is known.
                mNumSystemCameras = 1;
                StartCamera(1);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Camera N of N sits on the caboose slot; the others on the slot of their number.</summary>
        public static CameraHardwareSlots GetSlotForCamera(int cameraId, int numSystemCameras)
        {
            if (cameraId > 1 && cameraId == numSystemCameras)
            {
                return CameraHardwareSlots.Caboose;
            }

            return (CameraHardwareSlots)cameraId;
        }

        //---------------------------------------------------------------------------------------------
        private void StartCamera(int cameraId)
        {
            mCurrentCameraId = cameraId;
            var slot = GetSlotForCamera(cameraId, mNumSystemCameras);
            ReportStatus($"{GUIStrings.Camera} {cameraId}: {GUIStrings.Connecting}", slot);
            try
            {
                mCurrentCamera = null;
                HardwareInterface = new HardwareInterface(slot);
                BootCamera(HardwareInterface);
            }
            catch (Exception e)
            {
                Log.Write(e);
                Finish(new ConditionInfo(ConditionCodes.CameraInitializationFailure, ConditionLocations.CameraSlots, slot.ToString()));
            }
        }

        //---------------------------------------------------------------------------------------------
        private void BootCamera(HardwareInterface hwInterface)
        {
            StartWatchdog();
            mBootloader = new CameraBootloader(hwInterface, mFirmwareVersions);
            mBootloader.StatusUpdated += OnBootloaderStatusUpdated;
            mBootloader.Start(OnBootloaderResult);
        }

        //---------------------------------------------------------------------------------------------
        private void OnBootloaderStatusUpdated(string status)
        {
            StartWatchdog();
            ReportStatus($"{GUIStrings.Camera} {AssignedCameraSlot}: {status}", AssignedCameraSlot);
        }

        //---------------------------------------------------------------------------------------------
        private void OnBootloaderResult(ConditionInfo result)
        {
            ReleaseBootloader();
            if (result.Condition != ConditionCodes.Success)
            {
                Log.Write(Log.Type.Error, $"Camera {AssignedCameraSlot} boot failed: {result.DevInfo()}");
                Finish(new ConditionInfo(result.Condition, ConditionLocations.CameraSlots, AssignedCameraSlot.ToString()));
                return;
            }

            if (mIsSingleCamera && !mReadCameraData)
            {
                Finish(new ConditionInfo(ConditionCodes.Success, ConditionLocations.Cameras, AssignedCameraSlot.ToString()));
                return;
            }

            mCurrentCamera = new CameraHW(HardwareInterface, mCurrentCameraId);
            if (!mIsSingleCamera)
            {
                InitializedCameraHardwareSet.Add(mCurrentCamera);
            }

            ReportStatus($"{GUIStrings.Camera} {mCurrentCameraId}: {GUIStrings.Verifying}", AssignedCameraSlot);
            var queue = new HardwareCommandQueue(mCurrentCamera, ConditionLocations.Cameras, new List<IHardwareCommandProvider>
            {
                new ReportCameraCalibrationDataCommand(OnCalibrationDataReceived),
                new ReportCameraHealthCommand(mCurrentCameraId, OnHealthReceived),
            });
            queue.Start(OnCameraDataRead);
        }

        //---------------------------------------------------------------------------------------------
        private void OnCalibrationDataReceived(CommandResults result, CameraCalibrationData calData, Action<CommandResults> next)
        {
            if (calData != null)
            {
                Log.Write(calData.LogInfo());
                CameraCalibrationDataSet.Add(calData);
                if (mCurrentCameraId == 1 && !mIsSingleCamera)
                {
                    mNumSystemCameras = Math.Max(1, Math.Min(Constants.TOOLBOX_MAX_NUM_CAMERAS, calData.NumSystemCameras));
                }
            }

            next?.Invoke(result);
        }

        //---------------------------------------------------------------------------------------------
        private void OnHealthReceived(CommandResults result, CameraHealthInfo health, Action<CommandResults> next)
        {
            if (health != null)
            {
                Log.Write(health.LogInfo());
                CameraHealthDataSet.Add(health);
            }

            next?.Invoke(result);
        }

        //---------------------------------------------------------------------------------------------
        private void OnCameraDataRead(ConditionInfo result)
        {
            if (result.Condition != ConditionCodes.Success)
            {
                Finish(new ConditionInfo(ConditionCodes.CameraUnresponsive, ConditionLocations.Cameras, result.Details));
                return;
            }

            if (mIsSingleCamera)
            {
                Finish(new ConditionInfo(ConditionCodes.Success, ConditionLocations.Cameras, AssignedCameraSlot.ToString()));
                return;
            }

            var calData = CameraCalibrationDataSet.Last();
            if (calData.CameraId != mCurrentCameraId || calData.NumSystemCameras != mNumSystemCameras)
            {
                Log.Write(Log.Type.Error, $"Camera on slot {AssignedCameraSlot} reports id {calData.CameraId} of {calData.NumSystemCameras} cameras, expected {mCurrentCameraId} of {mNumSystemCameras}");
                Finish(new ConditionInfo(ConditionCodes.CameraInitializationFailure, ConditionLocations.CameraConfiguration, AssignedCameraSlot.ToString()));
                return;
            }

            if (mCurrentCameraId < mNumSystemCameras)
            {
                StartCamera(mCurrentCameraId + 1);
            }
            else
            {
                Finish(new ConditionInfo(ConditionCodes.Success, ConditionLocations.Cameras));
            }
        }

        //---------------------------------------------------------------------------------------------
        private void StartWatchdog()
        {
            lock (mLock)
            {
                mWatchdog?.Dispose();
                mWatchdog = new Timer(OnWatchdogExpired, mCurrentCameraId, mCameraTimeoutSeconds * 1000, Timeout.Infinite);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnWatchdogExpired(object cameraId)
        {
            Log.Write(Log.Type.Error, $"Camera {cameraId} did not finish initializing in {mCameraTimeoutSeconds} seconds");
            ReleaseBootloader();
            Finish(new ConditionInfo(ConditionCodes.CameraUnresponsive, ConditionLocations.CameraSlots, AssignedCameraSlot.ToString()));
        }

        //---------------------------------------------------------------------------------------------
        private void ReleaseBootloader()
        {
            CameraBootloader bootloader;
            lock (mLock)
            {
                bootloader = mBootloader;
                mBootloader = null;
            }

            if (bootloader != null)
            {
                bootloader.StatusUpdated -= OnBootloaderStatusUpdated;
                bootloader.Dispose();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void ReportStatus(string status, CameraHardwareSlots slot)
        {
            StatusUpdated?.Invoke(status);
            StatusUpdatedAlt?.Invoke(status, slot);
        }

        //---------------------------------------------------------------------------------------------
        private void Finish(ConditionInfo result)
        {
            lock (mLock)
            {
                if (mFinished)
                {
                    return;
                }

                mFinished = true;
                mWatchdog?.Dispose();
                mWatchdog = null;
            }

            // In set mode an interface no camera object took over is closed; in single mode the
            // interface stays with the caller.
            if (!mIsSingleCamera && HardwareInterface != null && !InitializedCameraHardwareSet.Contains(mCurrentCamera))
            {
                HardwareInterface.Dispose();
            }

            mCurrentCamera = null;

            Log.Write($"Camera initialization finished: {result.DevInfo()}");
            mCallback?.Invoke(result);
            mSingleCallback?.Invoke(result, this);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Stops a run still going (its callback is not called any more) and releases the
        /// bootloader; hardware interfaces and cameras brought up are left to their users.
        /// </summary>
        public void Dispose()
        {
            lock (mLock)
            {
                mFinished = true;
                mWatchdog?.Dispose();
                mWatchdog = null;
            }

            ReleaseBootloader();
        }
    }
}
