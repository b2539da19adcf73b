/*
 * Drives a prompted capture of one drawer's closed image and returns that image. It asks the user
 * to open and close the target drawer and, after a good and complete scan of that drawer, moves
 * the box into its locker mode. Setup subscribes to drawer-state and stitched-image events. Each
 * close of the target drawer either prompts again or sets the ready flag that CheckPrecondition
 * reports before StartProcess. A failed mode result, a cancel or the arriving image set ends the
 * run through Cleanup. The mFinished check under mLockingObject lets only the first of these reach
 * the callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlGUI;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using static ToolControlGUI.SoundInfo;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolBoxDrawerImageHelper : AbstractToolBoxStateChanger
    {
        private readonly Action<ConditionCodes, Bitmap> mCallback;

        private readonly int mTargetDrawer;

        private readonly int mRequiredBackLineScan;

        private bool mReadyToLock;

        public event Action<string> StatusUpdated;

        private readonly string mUserPromptText;
        private readonly SoundFiles mUserPromptSound;

        /// <summary>
        /// The prompt defaults to the localized open-and-close text with the drawer number, and the
        /// sound defaults to SoundFiles._2_C. By the parameter order in ToolBoxSecureHelper's base
        /// call, shutdown and continue-with-error are both passed as false.
        /// </summary>
        public ToolBoxDrawerImageHelper(int targetDrawer, int requiredBackLineScan, IDisplayManagerInfo info, Action<ConditionCodes, Bitmap> callback, string userPromptText = null, SoundFiles? userSoundPrompt = null)
            : base(SystemModes.AbpBoxLocker, info, false, false, true)
        {
            mCallback = callback;
            mTargetDrawer = targetDrawer;
            mRequiredBackLineScan = requiredBackLineScan;
            mUserPromptText = userPromptText ?? string.Format(GUIStrings.OpenAndCloseTargetDrawerPrompt, mTargetDrawer);
            mUserPromptSound = userSoundPrompt ?? SoundFiles._2_C;
        }

        protected override void Setup()
        {
            StartCapturingDrawerImage();
        }

        protected override bool CheckPrecondition()
        {
            return mReadyToLock;
        }

        /// <summary>
        /// A Success result only updates the status, and the run stays open until the stitched
        /// image set arrives. Any other code ends the run at once with a null bitmap.
        /// </summary>
        protected override void ResultReceived(ConditionCodes result)
        {
            if (result == ConditionCodes.Success)
            {
                StatusUpdated?.Invoke($"{GUIStrings.Downloading} {GUIStrings.ArchiveImage}");
            }
            else
            {
                StatusUpdated?.Invoke($"{GUIStrings.Lock}: {GUIStrings.Failed}");
                lock (mLockingObject)
                {
                    if (!mFinished)
                    {
                        Cleanup();
                        mCallback?.Invoke(result, null);
                    }
                }
            }
        }

        /// <summary>
        /// continueWithError maps to CommandError and anything else to Cancelled. Both pass a null
        /// bitmap, and neither does anything once the run has finished.
        /// </summary>
        protected override void CancelInternal(bool continueWithError)
        {
            lock (mLockingObject)
            {
                if (!mFinished)
                {
                    Cleanup();
                    if (continueWithError)
                    {
                        mCallback?.Invoke(ConditionCodes.CommandError, null);
                    }
                    else
                    {
                        mCallback?.Invoke(ConditionCodes.Cancelled, null);
                    }
                }
            }
        }

        /// <summary>
        /// All callers hold mLockingObject. Once mFinished is set, a handler that is already
        /// running returns early at its own check.
        /// </summary>
        private void Cleanup()
        {
            mFinished = true;
            mHal.StitchedImageProvider.ImageSetCompleted -= OnStitchedImageSetComplete;
            mHal.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnWaitingForTargetDrawerStateChanged;
        }

        private void StartCapturingDrawerImage()
        {
            mHal.StitchedImageProvider.ImageSetCompleted += OnStitchedImageSetComplete;
            mHal.DrawerStateChangeProvider.DrawerStateChangedEvent += OnWaitingForTargetDrawerStateChanged;
            StatusUpdated?.Invoke(mUserPromptText);

            mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(mUserPromptSound, null, SoundInfo.PlayOptions.None));
        }

        private void OnWaitingForTargetDrawerStateChanged(DrawerStateChangeData status)
        {
            lock (mLockingObject)
            {
                if (mFinished)
                {
                    return;
                }
            }
            // Every drawer event clears readiness first, so CheckPrecondition stays true only
            // after a qualifying close of the target drawer. If the target drawer opens, or
            // another drawer closes, nothing else happens.
            mReadyToLock = false;
            if (status.IsOpen && status.DrawerNumber != mTargetDrawer)
            {
                StatusUpdated?.Invoke($"{GUIStrings.Incorrect} {GUIStrings.Drawer} ({status.DrawerNumber}).\n{string.Format(GUIStrings.OpenAndCloseTargetDrawerPrompt, mTargetDrawer)}.");
            }
            else if (!status.IsOpen && status.DrawerNumber == mTargetDrawer)
            {
                if (!status.IsGoodScan)
                {
                    StatusUpdated?.Invoke($"{GUIStrings.BadScan}\n{string.Format(GUIStrings.OpenAndCloseTargetDrawerPrompt, mTargetDrawer)}");
                }
                else if (status.LastLineSeen > mRequiredBackLineScan)
                {
                    // Reached when LastLineSeen is above the limit. With mRequiredBackLineScan 5,
                    // a value of 7 lands here and prompts again, while 5 or less goes on to lock.
                    Common.Log.Write($"LastLineSeen {status.LastLineSeen} > required value of {mRequiredBackLineScan}");
                    StatusUpdated?.Invoke($"{GUIStrings.IncompleteDrawerScan}\n{string.Format(GUIStrings.OpenAndCloseTargetDrawerPrompt, mTargetDrawer)}");
                }
                else
                {
                    StatusUpdated?.Invoke(GUIStrings.Locking);
                    mReadyToLock = true;
                    // The one-second pause runs on the event's thread. mReadyToLock is already set
                    // by then, so CheckPrecondition reports true when it is asked.
                    System.Threading.Thread.Sleep(1000);
                    StartProcess();
                }
            }
        }

        private void OnStitchedImageSetComplete(IEnumerable<DrawerImageData> imageSet)
        {
            lock (mLockingObject)
            {
                if (!mFinished)
                {
                    Cleanup();
                    // Takes the first closed image of the target drawer in the set. If there is
                    // none, the run still ends, with Error and no bitmap.
                    DrawerImageData image = imageSet.FirstOrDefault(im => im.Drawer == mTargetDrawer && im.IsClosedImage);
                    if (image != null)
                    {
                        mCallback?.Invoke(ConditionCodes.Success, image.DecodedImage);
                    }
                    else
                    {
                        mCallback?.Invoke(ConditionCodes.Error, null);
                    }
                }
            }
        }
    }
}
