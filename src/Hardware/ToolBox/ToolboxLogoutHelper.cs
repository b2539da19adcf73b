/*
 * Runs the toolbox logout and reports a single ToolboxLogoutData. It moves the box into a locker
 * mode through ToolBoxSecureHelper and, when a stitched image provider exists, collects the final
 * image set. Each awaited source clears its waiting flag under mCompletionLock and calls
 * CheckForCompletion. CheckForCompletion finishes on the first failure code, or on Success once no
 * flag is left set.
 */
using System;
using System.Collections.Generic;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlGUI;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolboxLogoutData
    {
        public ConditionCodes Result { get; }
        /// <summary>
        /// Null when no image set arrived before completion.
        /// </summary>
        public IEnumerable<DrawerImageData> ImageSet { get; }

        public ToolboxLogoutData(ConditionCodes result, IEnumerable<DrawerImageData> imageSet)
        {
            Result = result;
            ImageSet = imageSet;
        }
    }

    public class ToolboxLogoutHelper
    {
        private readonly object mCompletionLock = new object();

        private bool mWaitingForImages;

        private bool mWaitingForFinalToolDetect;

        private bool mWaitingForSetModeResponse;

        private bool mResultsSent;

        private readonly IToolboxHAL mHAL;

        private IEnumerable<DrawerImageData> mImageSet;

        readonly Action<ToolboxLogoutData> mResultCallback;

        public ToolboxLogoutHelper(IToolboxHAL hal, IDisplayManagerInfo info, bool useLowPowerLogout, bool wasLoggedInWithErrorState, bool alreadyLoggedOut, bool ignoreToolDetectData, Action<ToolboxLogoutData> resultCallback)
        {
            mHAL = hal;
            mResultCallback = resultCallback;

            if (mHAL.SupportsSetSystemMode)
            {
                if (mHAL.StitchedImageProvider != null)
                {
                    mWaitingForImages = true;
                    mHAL.StitchedImageProvider.ImageSetCompleted += OnStitchedImageSetCompleted;
                }

                mWaitingForSetModeResponse = true;

                // After a login in an error state or an earlier logout, the images are not
                // awaited. The subscription remains, though, and still records a set that arrives
                // before completion.
                if (wasLoggedInWithErrorState || alreadyLoggedOut)
                {
                    mWaitingForImages = false;
                    mWaitingForFinalToolDetect = false;
                }

                if(ignoreToolDetectData)
                    mWaitingForFinalToolDetect = false;

                // Low-power logout selects the low-power locker mode. Shutdown is disallowed and
                // continue-with-error is allowed, so a cancel that continues with error reaches
                // OnBoxLockerResult as CommandError.
                ToolBoxSecureHelper boxHelper = new ToolBoxSecureHelper(info, useLowPowerLogout ? SystemModes.ABPBoxLockerLowPower : SystemModes.AbpBoxLocker, OnBoxLockerResult, false, true);
                mHAL.SetSystemModeManaged(boxHelper);
            }
            else
            {
                Common.Log.Write("HardwareLayer does not support set system mode, invoking callback");
                // Every waiting flag is still false here, so the callback runs before the
                // constructor returns, with Success and a null image set.
                CheckForCompletion(ConditionCodes.Success);
            }
        }

        private void OnBoxLockerResult(ConditionCodes result)
        {
            lock (mCompletionLock)
            {
                mWaitingForSetModeResponse = false;
                CheckForCompletion(result);
            }
        }

        private void OnStitchedImageSetCompleted(IEnumerable<DrawerImageData> imageSet)
        {
            lock (mCompletionLock)
            {
                Common.Log.Write("Debug - image set complete");
                mImageSet = imageSet;
                mWaitingForImages = false;
                CheckForCompletion(ConditionCodes.Success);
            }
        }

        /// <summary>
        /// A non-success result ends the process at once, whatever is still awaited. For example,
        /// an image set arriving first only clears its flag, and a later Success from the box
        /// locker then completes with those images. Calls from the locked handlers re-enter this
        /// lock, which C# allows on the same thread.
        /// </summary>
        private void CheckForCompletion(ConditionCodes result)
        {
            lock (mCompletionLock)
            {
                if (!mResultsSent)
                {
                    if (result == ConditionCodes.Success)
                    {
                        if (!mWaitingForImages && !mWaitingForSetModeResponse && !mWaitingForFinalToolDetect)
                        {
                            CompleteProcess(ConditionCodes.Success);
                        }
                    }
                    else
                    {
                        CompleteProcess(result);
                    }
                }
            }
        }

        private void CompleteProcess(ConditionCodes result)
        {
            // Set before the callback, so any result arriving later is dropped by
            // CheckForCompletion.
            mResultsSent = true;
            if (mHAL.StitchedImageProvider != null)
            {
                mHAL.StitchedImageProvider.ImageSetCompleted -= OnStitchedImageSetCompleted;
            }
            mResultCallback?.Invoke(new ToolboxLogoutData(result, mImageSet));
        }
    }
}
