/*
 * Ties an overlay view model's lifetime to a cancel callback and to changes of the current
 * employee. The constructor subscribes to the overlay's Finished event and to
 * CurrentEmployeeUpdatedEvent, then optionally launches the overlay. When the employee changes and
 * cancelling is enabled, CancelOverlay hard-cancels the overlay and runs the callback at most
 * once. When the overlay finishes, OnOverlayFinished calls the subclass hook once and drops both
 * subscriptions. One lock and the OverlayFinished flag keep the cancel and finish paths from
 * overlapping.
 */
using System;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware
{
    public abstract class AbstractOverlayEventWrapper
    {
        protected readonly IDeviceInfo mInfo;
        /// <summary>
        /// Cleared after its first invocation, so a later cancel cannot run it again.
        /// </summary>
        private Action mCancelCallback;
        private readonly bool mCancelOnCurrentEmployeeChanged;
        private readonly AbstractOverlayVM mOverlay;
        private readonly object mLockObject = new object();

        /// <summary>
        /// Set only inside OnOverlayFinished under the lock, and never reset.
        /// </summary>
        public bool OverlayFinished { get; private set; }

        protected AbstractOverlayEventWrapper(AbstractOverlayVM overlay, IDeviceInfo info, Action cancelCallback, bool publishOverlay, bool cancelOnCurrentEmployeeChanged = true)
        {
            mCancelCallback = cancelCallback;
            mCancelOnCurrentEmployeeChanged = cancelOnCurrentEmployeeChanged;
            mInfo = info;
            mOverlay = overlay;
            // Both subscriptions are made before Launch, so a finish raised while launching is
            // still handled.
            mOverlay.Finished += OnOverlayFinished;
            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdatedEvent, true);
            if (publishOverlay)
            {
                overlay.Launch();
            }
        }

        /// <summary>
        /// Unlike CancelOverlay, this takes no lock, ignores OverlayFinished and never runs the
        /// cancel callback.
        /// </summary>
        public void CloseOverlay()
        {
            mOverlay.HardCancel(OverlayFinishTypes.Other);
        }

        private void OnCurrentEmployeeUpdatedEvent(ToolControlSystem.Wcf.WcfEmployee emp)
        {
            if (mCancelOnCurrentEmployeeChanged)
            {
                CancelOverlay();
            }
        }

        protected void CancelOverlay()
        {
            lock (mLockObject)
            {
                // Once the overlay has finished, a cancel does nothing and the callback is not
                // invoked.
                if (!OverlayFinished)
                {
                    mOverlay.HardCancel(OverlayFinishTypes.Other);
                    mCancelCallback?.Invoke();
                    mCancelCallback = null;
                }
            }
        }

        protected void OnOverlayFinished(object sender, EventArgs e)
        {
            lock (mLockObject)
            {
                if (!OverlayFinished)
                {
                    OverlayFinished = true;
                    HandleOverlayFinished();
                    // The null-conditional applies only to mInfo; EventManager itself is used as
                    // is.
                    mInfo?.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Unsubscribe(OnCurrentEmployeeUpdatedEvent);
                    mOverlay.Finished -= OnOverlayFinished;
                }
            }
        }

        protected abstract void HandleOverlayFinished();
    }
}
