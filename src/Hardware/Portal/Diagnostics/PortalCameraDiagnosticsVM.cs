/*
 * Runs a diagnostics page that starts and stops a live debug image feed from the security camera
 * provider and shows camera status text. The start command subscribes to the provider's debug
 * image event and turns on debug image output. Each time that event fires, the provider's current
 * image is copied into CameraImage. The stop command undoes both steps, and Dispose runs it if a
 * stream is still active. The mCameraStreamIsActive flag is the shared state that lets only one of
 * the two commands be enabled at a time.
 */
using Common;
using ToolControlGUI.Shared;
using ToolControlDevice.Hardware.Interfaces;
using System;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Portal.Diagnostics
{
    public class PortalCameraDiagnosticsVM : NotifyPropertyChangedBase
    {
        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Null when no camera hardware is present; the constructor and the start command check for
        /// that and put a not-available message into the status text and Results.
        /// </summary>
        private readonly ISecurityCameraProvider mCameraInterface;

        private string mResults;
        private string mCameraStatus;
        private bool mCameraStreamIsActive;

        public PortalCameraDiagnosticsVM(IDeviceInfo deviceInfo, ISecurityCameraProvider cameraInterface)
        {
            mDeviceInfo = deviceInfo;
            mCameraInterface = cameraInterface;
            if (mCameraInterface == null)
            {
                Results = "Camera hardware not available\n";
                CameraStatus = "Camera hardware not available\n";
            }
            else
            {
                CameraStatus = $"{mCameraInterface.ActiveCameraCount} cameras detected";
            }

            // Each command is wrapped in the device error handler under its own condition
            // location. Both can-execute delegates read the active flag, so Start is enabled only
            // while stopped and Stop only while streaming.
            StartCameraStreamCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.Hardware_Portal_Diagnostics_CameraPage_StartCameraStreamCommand, HandlerType.OPERATOR_RETRY_ABORT_CANCEL)
            {
                CanExecuteDelegate = x => StartCameraStreamCommandCanExecute(),
                ExecuteDelegate = x => StartCameraStreamCommandExecute()
            };
            StopCameraStreamCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.Hardware_Portal_Diagnostics_CameraPage_StopCameraStreamCommand, HandlerType.OPERATOR_RETRY_ABORT_CANCEL)
            {
                CanExecuteDelegate = x => StopCameraStreamCommandCanExecute(),
                ExecuteDelegate = x => StopCameraStreamCommandExecute()
            };
        }

        /// <summary>
        /// Ends a running stream, which detaches this instance from the provider's event and
        /// switches debug output off.
        /// </summary>
        public void Dispose()
        {
            if (mCameraStreamIsActive)
            {
                StopCameraStreamCommandExecute();
            }
        }


        public String Results
        {
            get { return mResults; }
            set
            {
                mResults = value;
                OnPropertyChanged(nameof(Results));
            }
        }

        public ICommand StartCameraStreamCommand { get; }

        /// <summary>
        /// The private setter raises no notification, so OnCameraDebugImageReady raises it
        /// explicitly after each replacement.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource CameraImage { get; private set; }

        public ICommand StopCameraStreamCommand { get; }
        public String CameraStatus
        {
            get { return mCameraStatus; }
            set
            {
                mCameraStatus = value;
                OnPropertyChanged(nameof(CameraStatus));
            }
        }

        public bool CameraStreamIsActive
        {
            get { return mCameraStreamIsActive; }
            set
            {
                mCameraStreamIsActive = value;
                OnPropertyChanged(nameof(CameraStreamIsActive));
            }
        }

        private bool StopCameraStreamCommandCanExecute()
        {
            return mCameraStreamIsActive;
        }

        private void StopCameraStreamCommandExecute()
        {
            // Detaching the handler and disabling output undo, in reverse order, the two steps
            // taken by the start command.
            mCameraInterface.DebugImageUpdatedEvent -= OnCameraDebugImageReady;
            mCameraInterface.DebugImageOutEnabled = false;
            CameraStreamIsActive = false;
            Results = "Stopped stream";
        }

        private bool StartCameraStreamCommandCanExecute()
        {
            return !CameraStreamIsActive;
        }

        private void StartCameraStreamCommandExecute()
        {
            if (mCameraInterface != null)
            {
                // Set before subscribing, so the flag already reads active when the first image
                // event arrives and when Dispose checks it.
                CameraStreamIsActive = true;
                mCameraInterface.DebugImageUpdatedEvent += OnCameraDebugImageReady;
                mCameraInterface.DebugImageOutEnabled = true;
                // Re-reads the count so the status reflects the provider when streaming begins
                // rather than at construction.
                CameraStatus = $"{mCameraInterface.ActiveCameraCount} cameras detected";
                Results = "Started stream";
            }
            else
            {
                // Start stays enabled without a camera because its can-execute checks only the
                // active flag; this branch reports the missing hardware instead.
                Log.Write("Camera interface not available");
                Results = "Camera hardware not available";
            }
        }

        private void OnCameraDebugImageReady()
        {
            // Reads the provider's latest DebugImage, since the event itself carries no image.
            CameraImage = mCameraInterface.DebugImage;
            OnPropertyChanged(nameof(CameraImage));
        }
    }
}
