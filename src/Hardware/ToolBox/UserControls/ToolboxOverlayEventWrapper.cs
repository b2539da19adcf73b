/*
 * Ties an overlay's lifetime to toolbox events. Depending on flags chosen at construction, it
 * cancels the overlay when a drawer opens or closes, or when tool detection starts or finishes.
 * Drawer events come from an optional provider. Both tool detection events are always subscribed
 * through the event manager, even when their flags are off. HandleOverlayFinished removes every
 * subscription made here, so the handlers stop once the overlay ends.
 */
using System;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI.Shared;
using ToolControlSystem;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class ToolboxOverlayEventWrapper : AbstractOverlayEventWrapper
    {
        private readonly bool mCancelOnDrawerClosed;
        private readonly bool mCancelOnDrawerOpen;
        private readonly bool mCancelOnToolDetectStart;
        private readonly bool mCancelOnToolDetectFinish;

        /// <summary>
        /// Not readonly because it is cleared after unsubscribing, so a repeated finish skips the
        /// detach.
        /// </summary>
        private IDrawerStateChangeEventProvider mDrawerChangeProvider;

        public ToolboxOverlayEventWrapper(AbstractOverlayVM overlay, IDeviceInfo info, IDrawerStateChangeEventProvider drawerChangeProvider, Action cancelCallback, 
            bool publishOverlay, bool cancelOnDrawerClosed = false, bool cancelOnDrawerOpened = false, bool cancelOnToolDetectStart = false, bool cancelOnToolDetectFinish = false,
            bool cancelOnCurrentEmployeeChanged = true) 
            : base(overlay, info, cancelCallback, publishOverlay, cancelOnCurrentEmployeeChanged)
        {
            mDrawerChangeProvider = drawerChangeProvider;
            mCancelOnDrawerClosed = cancelOnDrawerClosed;
            mCancelOnDrawerOpen = cancelOnDrawerOpened;
            mCancelOnToolDetectStart = cancelOnToolDetectStart;
            mCancelOnToolDetectFinish = cancelOnToolDetectFinish;

            // Without a provider, drawer flags cannot be honoured. Asking for drawer-based
            // cancelling then throws ToolboxCoordinatorNull, while the tool-detect flags still
            // work.
            if (mDrawerChangeProvider != null)
            {
                mDrawerChangeProvider.DrawerStateChangedEvent += OnDrawerStateChangedEvent;
            }
            else
            {
                if(mCancelOnDrawerClosed || mCancelOnDrawerOpen)
                    throw new ToolControlException(new ConditionInfo(ToolControlSystem.Enums.ConditionCodes.ToolboxCoordinatorNull, ToolControlSystem.Enums.ConditionLocations.ToolboxOverlayEventWrapperConstruction, null), null);
            }

            // Each handler checks its own flag, so these events arrive but do nothing unless the
            // matching option was set.
            mInfo.EventManager.GetEvent<Events.ToolDetectionDataAvailableEvent>().Subscribe(OnToolDetectionDataAvailableEvent, true);
            mInfo.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Subscribe(OnToolDetectionProcessingCompleteEvent, true);
        }

        private void OnToolDetectionDataAvailableEvent(ToolDetectionSummaryData data)
        {
            if (mCancelOnToolDetectStart)
            {
                CancelOverlay();
            }
        }

        private void OnToolDetectionProcessingCompleteEvent(ToolDetectionMonitor.ToolBoxDrawerProcessingCompleteEventData obj)
        {
            if (mCancelOnToolDetectFinish)
            {
                CancelOverlay();
            }
        }

        private void OnDrawerStateChangedEvent(DrawerState.DrawerStateChangeData drawerStateChangeData)
        {
            // && binds tighter than ||, so this cancels when the drawer opened and open-cancelling
            // is on, or when it closed and close-cancelling is on. Example: with only
            // cancelOnDrawerClosed set, an opening event does nothing and a closing one cancels.
            if (drawerStateChangeData.IsOpen && mCancelOnDrawerOpen || !drawerStateChangeData.IsOpen && mCancelOnDrawerClosed)
            {
                CancelOverlay();
            }
        }
        /// <summary>
        /// The provider is detached and dropped first. The null-conditional on mInfo then guards
        /// both event manager unsubscribes.
        /// </summary>
        protected override void HandleOverlayFinished()
        {
            if (mDrawerChangeProvider != null)
            {
                mDrawerChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChangedEvent;
                mDrawerChangeProvider = null;
            }

            mInfo?.EventManager.GetEvent<Events.ToolDetectionDataAvailableEvent>().Unsubscribe(OnToolDetectionDataAvailableEvent);
            mInfo?.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Unsubscribe(OnToolDetectionProcessingCompleteEvent);
        }
    }
}
