using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Shows the live views of several cameras side by side while the user places a strip. Finish
    /// becomes available once every camera sees a valid image; it then asks every camera to verify
    /// with one more image. When all have, the task is done and the callback gets SUCCESS; the
    /// caller disposes the cameras (<see cref="Dispose"/>) and then finishes the overlay with
    /// Finish. A camera that fails verification goes back to searching. Cancel disposes the cameras
    /// and reports Cancelled.
    /// </summary>
    public class MultiCameraControllerVM : AbstractStandardDeviceOverlayVM
    {
        private enum States
        {
            Searching,
            Verifying,
            Done,
            Cancelled,
        }

        private readonly object mLock = new object();
        private readonly Action<ConditionCodes, MultiCameraControllerVM> mTaskDoneCallback;
        private States mState = States.Searching;
        private int mVerifiedCount;

        public List<CameraController> CameraControllers { get; }

        /// <summary>What the user is to do.</summary>
        public string Instructions { get; }

        /// <summary>Extra entries shown with the views (for instance the legend of the dot colours).</summary>
        public List<ScreenObjectSelectorDisplay> AdditionalButtons { get; }

        public MultiCameraControllerVM(string title, List<CameraController> cameraControllers, IDisplayManagerInfo info, string instructions,
            Action<ConditionCodes, MultiCameraControllerVM> taskDoneCallback, List<ScreenObjectSelectorDisplay> additionalButtons = null)
            : base(title, info)
        {
            CameraControllers = cameraControllers ?? new List<CameraController>();
            Instructions = instructions;
            mTaskDoneCallback = taskDoneCallback;
            AdditionalButtons = additionalButtons ?? new List<ScreenObjectSelectorDisplay>();
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            lock (mLock)
            {
                return mState == States.Done ||
                       (mState == States.Searching && CameraControllers.Count > 0 && CameraControllers.All(c => c.IsValid));
            }
        }

        //---------------------------------------------------------------------------------------------
        protected override void FinishCommandExecute()
        {
            lock (mLock)
            {
                if (mState != States.Done)
                {
                    if (mState == States.Searching)
                    {
                        StartVerification();
                    }

                    return;
                }
            }

            base.FinishCommandExecute();
        }

        //---------------------------------------------------------------------------------------------
        private void StartVerification()
        {
            Log.Write($"{UserInstructions}: verifying {CameraControllers.Count} cameras");
            mState = States.Verifying;
            mVerifiedCount = 0;
            foreach (var controller in CameraControllers)
            {
                controller.VerifyScan(OnCameraVerified);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnCameraVerified(int cameraId)
        {
            bool allDone;
            lock (mLock)
            {
                if (mState != States.Verifying)
                {
                    return;
                }

                allDone = ++mVerifiedCount == CameraControllers.Count;
                if (!allDone)
                {
                    return;
                }

                if (!CameraControllers.All(c => c.IsValid))
                {
                    // A camera lost the strip while verifying: every camera searches again.
                    Log.Write(Log.Type.Warning, $"{UserInstructions}: verification failed, searching again");
                    mState = States.Searching;
                    foreach (var controller in CameraControllers)
                    {
                        controller.StartValidSearch(id => ThreadHelper.RefreshCommandCanExecute());
                    }

                    ThreadHelper.RefreshCommandCanExecute();
                    return;
                }

                mState = States.Done;
            }

            ThreadHelper.RefreshCommandCanExecute();
            mTaskDoneCallback?.Invoke(ConditionCodes.SUCCESS, this);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Finishing before the task is done (Cancel, or the display clearing its overlays) stops
        /// and disposes the cameras and reports Cancelled.
        /// </summary>
        protected override void OnFinished()
        {
            bool cancelled;
            lock (mLock)
            {
                cancelled = mState == States.Searching || mState == States.Verifying;
                if (cancelled)
                {
                    mState = States.Cancelled;
                }
            }

            if (cancelled)
            {
                foreach (var controller in CameraControllers)
                {
                    controller.StopScan();
                }

                Dispose(() => mTaskDoneCallback?.Invoke(ConditionCodes.Cancelled, this));
            }

            base.OnFinished();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Stops every camera's image loop (each sends its reset configuration); the callback runs
        /// once all have stopped.
        /// </summary>
        public void Dispose(Action callback)
        {
            int remaining = CameraControllers.Count;
            if (remaining == 0)
            {
                callback?.Invoke();
                return;
            }

            foreach (var controller in CameraControllers)
            {
                controller.Dispose(cameraId =>
                {
                    if (Interlocked.Decrement(ref remaining) == 0)
                    {
                        callback?.Invoke();
                    }
                });
            }
        }
    }
}
