namespace ToolControlDevice.Hardware.ToolKiosk
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Common;

    using Microsoft.Practices.Composite.Presentation.Events;

    using ToolControlDevice.Hardware.ToolKiosk.FxLocker;

    using ToolControlGUI;
    using ToolControlGUI.Tools.ToolStatus;

    using ToolControlSystem;
    using ToolControlSystem.Enums;

    /// <summary>
    /// Runs a queue of tasks one at a time. Each task must eventually call NextTask, and any failed
    /// condition ends the whole workflow.
    /// </summary>
    public abstract class AbstractToolReturnWorkFlow
    {
        protected readonly IDeviceInfo mInfo;

        protected abstract List<Action> MakeTaskList();
        private Queue<Action> mTaskList;

        protected AbstractToolReturnWorkFlow(IDeviceInfo info)
        {
            this.mInfo = info;
        }

        protected List<Action> GetCurrentTaskList()
        {
            return this.mTaskList.ToList();
        }

        /// <summary>
        /// Publishing false marks the tip process as active. CompleteWorkflow publishes true once
        /// the LEDs are off.
        /// </summary>
        public void Start()
        {
            this.mTaskList = new Queue<Action>(this.MakeTaskList());

            this.mInfo.EventManager.GetEvent<Events.TipProcessTransitionEvent>().Publish(false);

            this.NextTask();
        }

        /// <summary>
        /// A null or None result moves on to the next task. Any other condition plays its sounds,
        /// updates the status and ends the workflow, skipping all remaining tasks.
        /// </summary>
        protected void NextTask(ConditionInfo result = null, bool errorIndicatesCancellation = true)
        {
            if(result != null && result.Condition != ConditionCodes.None)
            {
                Log.Write(result.DevInfo());


                // for different errors indicating workflow ending we play different sounds, unless we are in a place that already played  its own sounds by setting error indicates cancellation to false when calling
                if (errorIndicatesCancellation == true)
                {
                    this.mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.VerifyFailed));
                }

                switch(result.Condition)
                {
                    // user driven cancel, it has its own sound cues already
                    case ConditionCodes.ToolInit_CanceledByUser:
                        break;

                    case ConditionCodes.UsbAuthCanceled:
                        this.mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AuthenticationCanceled));
                        break;

                    case ConditionCodes.ToolUpdateInformationRequested:
                        // Needs a device with a ToolId, because .Value throws when it is null.
                        DeviceStatusHelper.UpdateDeviceStatusState(true, ToolStatuses.Update_Information_Requested, this.mInfo, this.mInfo.Device.ToolId.Value, true, true);
                        this.mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None, "Bag restock reqest submitted"));
                        break;

                    // both of these are things that happen from replacing a bag that's been cut off, in this case we force the restock password so we expect this
                    case ConditionCodes.RO_FailedContextNoDestination:
                    case ConditionCodes.RO_InvalidMapForSites:
                    // Every unlisted failure is treated as an invalid return location as well.
                    default:
                        DeviceStatusHelper.UpdateDeviceStatusState(true, ToolStatuses.Invalid_Tool_Return_Location, this.mInfo, this.mInfo.Device.ToolId.Value, true, true);
                        this.mInfo.EventManager.GetEvent<Events.KioskUserErrorReportedEvent>().Publish(new object());
                        this.mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.ReportReturnLater));
                        break;
                }

                CompleteWorkflow();
                return;
            }


            if (this.mTaskList.Count > 0)
            {
                Action action = this.mTaskList.Dequeue();
                action();
            }
            else
            {
                CompleteWorkflow();
            }

            // Every exit path ends here, so the LEDs are always turned off before the workflow is
            // reported finished.
            void CompleteWorkflow()
            {
                ToolControlDevice.Hardware.ToolKiosk.FxLocker.DoorOperations.TurnOffAllLeds(
                    this.mInfo,
                    () =>
                    {
                        this.mInfo.EventManager.GetEvent<Events.TipProcessTransitionEvent>().Publish(true);
                    });
            }
        }

        /// <summary>
        /// This replaces the actions that have already been put on the queue, successful or 
        /// error outcomes to the process are still subject to immedaitely ending the workflow, only
        /// the next steps of the task are replaced.
        /// 
        /// </summary>
        /// <param name="newTaskList"></param>
        protected void AlterTaskList(List<Action> newTaskList)
        {
            this.mTaskList = new Queue<Action>(newTaskList);
        }

        /// <summary>
        /// Lights the door, opens it and waits. Both a completed close and a user-reported problem
        /// go on to NextTask, with the user's condition taking priority over codeIfSuccess.
        /// </summary>
        protected void MakeUserCloseDoorThenProceed(int openDoorAddress, string userMessage, ConditionCodes codeIfSuccess, ConditionLocations location)
        {
            DoorOperations.LedIndicateOpenDoor(this.mInfo, openDoorAddress, () =>
            {
                DoorOperations.OpenDoorsAndMonitor(this.mInfo, new List<int>() { openDoorAddress }, userMessage, (update, _) =>
                {
                    if(update.TaskSuccessful || update.UserReportedError != FxDoorOperationCancelReasons.None )
                    {
                        ConditionCodes followupCondition = update.UserReportedCondition;

                        if(followupCondition == ConditionCodes.None)
                        {
                            followupCondition = codeIfSuccess;
                        }

                        NextTask(new ConditionInfo(followupCondition, location));
                        return false;
                    }

                    // Returning true keeps monitoring the door, while false stops it after
                    // NextTask has been called.
                    return true;
                }, new List<FxDoorOperationCancelReasons>() { FxDoorOperationCancelReasons.AllDoorsClosed, FxDoorOperationCancelReasons.Cancel });
            });
        }
    }
}
