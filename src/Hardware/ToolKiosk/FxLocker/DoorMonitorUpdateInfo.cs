/*
 * Carries the outcome of a door-monitoring task (whether it succeeded, which door addresses are
 * open, and what error the user reported) and writes it as one log line through the ILoggable
 * contract.
 */
using System.Collections.Generic;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class DoorMonitorUpdateInfo : ILoggable
    {
        public DoorMonitorUpdateInfo(bool taskSuccessful, List<int> openDoors, FxDoorOperationCancelReasons userReportedError = FxDoorOperationCancelReasons.None)
        {
            TaskSuccessful = taskSuccessful;
            OpenDoors = openDoors;
            UserReportedError = userReportedError;
        }

        public bool TaskSuccessful { get; set; }
        public List<int> OpenDoors { get; set; }
        public FxDoorOperationCancelReasons UserReportedError { get; set; }
        /// <summary>
        /// Computed from UserReportedError on every read, so it always matches the current error
        /// value.
        /// </summary>
        public ConditionCodes UserReportedCondition =>
            FxUserErrorReportingVM.ConvertFxDoorOperationCancelReasonToConditionCode(UserReportedError);

        /// <summary>
        /// Appends the fields in a fixed order, e.g. "TaskSuccessful = True; OpenDoors = 3,5;
        /// UserReportedError = None; ". An empty door list gives "OpenDoors = ; ".
        /// </summary>
        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append($"{nameof(this.TaskSuccessful)} = {this.TaskSuccessful}; ");
            sb.Append("OpenDoors = " + string.Join(",", this.OpenDoors) + "; ");
            sb.Append($"{nameof(this.UserReportedError)} = {this.UserReportedError}; ");

            return sb.ToString();
        }
    }
}
