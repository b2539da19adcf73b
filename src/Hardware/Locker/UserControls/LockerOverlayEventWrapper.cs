/*
 * Cancels a wrapped overlay when a door status provider reports the door closed, if
 * cancelOnDoorClosed is set; other cancel conditions are passed to the base wrapper. The
 * constructor subscribes to the provider's DoorStatusUpdated event, and HandleOverlayFinished
 * unsubscribes.
 */
using System;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlGUI.Shared;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public class LockerOverlayEventWrapper : AbstractOverlayEventWrapper
    {
        private IDoorStatusProvider mDoorStatusProvider;
        private readonly bool mCancelOnDoorClosed;

        /// <summary>
        /// A null provider is accepted only when cancelOnDoorClosed is false; with the flag true,
        /// construction throws because no update could ever trigger the cancel.
        /// </summary>
        public LockerOverlayEventWrapper(AbstractOverlayVM overlay, IDeviceInfo info, IDoorStatusProvider doorStatusProvider, Action cancelCallback, bool publishOverlay, bool cancelOnDoorClosed = false, bool cancelOnCurrentEmployeeChanged = true) : base(overlay, info,cancelCallback, publishOverlay,cancelOnCurrentEmployeeChanged)
        {
            mDoorStatusProvider = doorStatusProvider;
            mCancelOnDoorClosed = cancelOnDoorClosed;
            if(mDoorStatusProvider != null)
            {
                mDoorStatusProvider.DoorStatusUpdated += OnDoorStatusUpdatedEvent;
            }
            else if(cancelOnDoorClosed)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.Exception_CannotWrapCancelOnClosedNullDoorProvider, ConditionLocations.LockerOverlayEventWrapper));
            }
        }

        /// <summary>
        /// Updates reporting an open door are ignored, and so are closed updates when the flag is
        /// false.
        /// </summary>
        private void OnDoorStatusUpdatedEvent(DoorStatusData doorStatusData)
        {
            if(doorStatusData.IsClosed && mCancelOnDoorClosed)
            {
                CancelOverlay();
            }
        }

        protected override void HandleOverlayFinished()
        {
            if(mDoorStatusProvider != null)
            {
                mDoorStatusProvider.DoorStatusUpdated -= OnDoorStatusUpdatedEvent;
                // Clearing the field makes a repeated HandleOverlayFinished call do nothing rather
                // than unsubscribe again.
                mDoorStatusProvider = null;
            }
        }
    }
}
