/*
 * Runs a locker audit as a queue of confirmation overlays, one per audit, shown in the given
 * order. BeginDeviceAudit fills the queue and shows the first overlay, and each overlay's callback
 * stores its logs and shows the next. An empty queue marks the run complete and asks the user to
 * close the door. A door status change while the last overlay is open confirms it if its type
 * assumes confirmation. The RFID logout-ready event then either saves every audit's logs and
 * confirms, or, if the queue was unfinished or tools changed, asks the user to cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
    class LockerAuditManager: AbstractAuditManager
    {
        private readonly AbstractToolDisplayListVM mToolListManager;
        private Queue<AuditScreenObject> mAuditQueue;
        /// <summary>
        /// Set true only when ProcessAuditQueue finds the queue empty, and reset by
        /// BeginDeviceAudit.
        /// </summary>
        private volatile bool mAuditQueueCompleted;
        private readonly object mAuditQueueCompleteLock = new object();
        private DoorStatusData mDoorStateData;
        /// <summary>
        /// Keeps every audit of the run, since dequeuing removes them from the queue; used to
        /// gather all event logs at the end.
        /// </summary>
        private List<AuditScreenObject> mAudits;
        /// <summary>
        /// The overlay currently shown, or null once its answer has been returned.
        /// </summary>
        private AuditLockerConfirmOverlayVM mCurrentConfirmation;

        public LockerAuditManager(IMediator mediator, Action<bool> OnAuditCompleted) : base(mediator, OnAuditCompleted)
        {
            mToolListManager = mediator?.HardwareLayer?.ToolListManager;
            if (mToolListManager == null)
                throw new ToolControlException(new ConditionInfo(ConditionCodes.NULL_DATABASE_VALUE, ConditionLocations.AbstractAuditManager_AbstractAuditManager_Begin_ToolListManager, @"Tool List Manager"));

            mMediator.EventManager.GetEvent<ToolControlDevice.Events.RfidHardwareReadyForLogout>().Subscribe(OnRfidHardwareReadyForLogout, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread, true);
            mMediator.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdated, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread, true);
            var hardware = mMediator.HardwareLayer.HardwareInterface as LockerHardware;
            var halInterface = hardware.HardwareLayer;
            // Door status events are wired only when a door status interface exists; Dispose
            // removes the handler under the same check.
            if( halInterface.DoorStatusInterface != null)
                halInterface.DoorStatusInterface.DoorStatusUpdated += OnDoorStatusUpdatedEvent;
        }

        public override void Dispose()
        {
            mMediator.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdated);
            mMediator.EventManager.GetEvent<ToolControlDevice.Events.RfidHardwareReadyForLogout>().Unsubscribe(OnRfidHardwareReadyForLogout);
            var hardware = mMediator.HardwareLayer.HardwareInterface as LockerHardware;
            var halInterface = hardware.HardwareLayer;
            if ( halInterface.DoorStatusInterface != null)
                halInterface.DoorStatusInterface.DoorStatusUpdated -= OnDoorStatusUpdatedEvent;

            base.Dispose();
        }

        private void OnRfidHardwareReadyForLogout(bool hadToolUpdates)
        {
            //In case of cancel, don't restart audit
            EnableAuditRestart = false;

            lock (mAuditQueueCompleteLock)
            {
                // Example: queue finished and hadToolUpdates false saves every audit's logs and
                // confirms; queue finished with tool updates shows the issued-or-returned message
                // instead.
                if (mAuditQueueCompleted && !hadToolUpdates)
                {
                    //Done
                    ShowUserDirections = false;

                    mMediator.SaveEventLogsToDatabase(mAudits.SelectMany(x => x.Eventlogs).ToList());
                    ConfirmAudit();
                }
                else
                {
                    if (mAuditQueueCompleted)
                    {
                        UserDirectionsSetAndSpeak(GUIStrings.AuditToolsIssuedOrReturned + "\n" + GUIStrings.PressCancelToExit);
                    }
                    else
                    {
                        UserDirectionsSetAndSpeak(GUIStrings.AuditDoorClosedTooEarly + "\n" + GUIStrings.PressCancelToExit);
                    }

                    // Badge scans are ignored while the message to press Cancel is shown.
                    mIgnoreBadgeScans = true;
                    ShowUserDirections = true;
                }
            }
        }

        private void OnToolUpdated(List<int> toolIds)
        {
        }

        private void OnDoorStatusUpdatedEvent(DoorStatusData doorData)
        {
            // Stored so ProcessAuditQueue can avoid speaking the close-door prompt when the door
            // is already closed.
            mDoorStateData = doorData;

            lock (mAuditQueueCompleteLock)
            {
                // Acts only while the final overlay is open, since the queue is null before a run
                // and the current overlay is cleared once answered; executing ConfirmCommand takes
                // the same path as pressing Confirm.
                if (mAuditQueue != null && mAuditQueue.Count() == 0)
                {
                    if (mCurrentConfirmation?.Audit.AuditType.AssumeConfirm ?? false)
                    {
                        mCurrentConfirmation.ConfirmCommand.Execute(null);
                    }
                }
            }
        }

        protected override void BeginDeviceAudit(List<AuditScreenObject> auditsInExecutionOrder)
        {
            lock (mAuditQueueCompleteLock)
            { 
                // The queue and the full list both copy the input order, and the completion flag
                // is reset for this run under the lock.
                mAuditQueue = new Queue<AuditScreenObject>(auditsInExecutionOrder);
                mAudits = new List<AuditScreenObject>(auditsInExecutionOrder);
                mAuditQueueCompleted = false;
            }
            mMediator.EventManager.GetEvent<ToolControlDevice.Events.AuditStateUpdateEvent>().Publish(new AbstractAuditManager.AuditStateUpdate(false));

            // An empty list goes straight to the completion branch without showing any overlay.
            ProcessAuditQueue();
        }

        private void ProcessAuditQueue()
        {
            if (mAuditQueue.Count > 0)
            {
                var currentAudit = mAuditQueue.Dequeue();
                Log.Write($"Prompting user to confirm for: {currentAudit.AuditType.LogInfo()}");
                // Cleared so this audit holds only the entry returned by this pass's overlay.
                currentAudit.Eventlogs.Clear();

                // Each overlay wraps the current tool list in new AuditToolDisplay objects; with
                // three audits, only the third sees the queue empty and gets the close-door hint.
                mCurrentConfirmation = new AuditLockerConfirmOverlayVM(currentAudit, mToolListManager.Tools.Select(t=>new AuditToolDisplay(t, currentAudit.AuditType)), mMediator, OnConfirmEventReturned, mAuditQueue.Count == 0);
                mCurrentConfirmation.Launch();
            }
            else
            {
                Log.Write("Audit queue complete, prompting user to close door to complete audit");
                lock(mAuditQueueCompleteLock)
                { 
                    mAuditQueueCompleted = true;
                }
                mMediator.EventManager.GetEvent<ToolControlDevice.Events.AuditStateUpdateEvent>().Publish(new AbstractAuditManager.AuditStateUpdate(true));

                // When the door is already closed the instruction is shown but not spoken.
                if (mDoorStateData?.IsClosed ?? false)
                    UserDirections = GUIStrings.CloseDoorToScan;
                else
                    UserDirectionsSetAndSpeak(GUIStrings.CloseDoorToScan);
                // Restart is allowed here and cleared again when the logout-ready event arrives.
                EnableAuditRestart = true;
                ShowUserDirections = true;
            }
        }

        private void OnConfirmEventReturned(AuditScreenObject audit, List<WcfEventLog> evts)
        {
            lock (mAuditQueueCompleteLock)
            {
                // Null or empty results add nothing; clearing the current overlay under the lock
                // stops a later door event from confirming an overlay that has already answered.
                if (evts != null && evts.Count > 0)
                    audit.Eventlogs.AddRange(evts);

                mCurrentConfirmation = null;
            }
            // Runs after the lock is released, so the next overlay or the completion step starts
            // from within this callback.
            ProcessAuditQueue();
        }

        protected override void PostConfirmationCleanup()
        {
            // Closes, then reports success through the callback held by the base class.
            Close(true);
            mCallback.Invoke(true);
        }
    }
}
