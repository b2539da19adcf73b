using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A change of one tool status: the status is set, or, with <see cref="ForceHistoryRecord"/>,
    /// it is ended and kept only as a history record.
    /// </summary>
    [DataContract]
    public class WcfToolStatusUpdate
    {
        [DataMember] public WcfToolStatus ToolStatus { get; set; }
        /// <summary>The employee the change is recorded against.</summary>
        [DataMember] public int? EmployeeId { get; set; }
        [DataMember] public StatusLogReasons LogReasons { get; set; }
        /// <summary>True to end the status (clear it); false to set it.</summary>
        [DataMember] public bool ForceHistoryRecord { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfToolStatusUpdate(WcfToolStatus toolStatus, int? employeeId = null, StatusLogReasons logReasons = StatusLogReasons.None, bool forceHistoryRecord = false)
        {
            ToolStatus = toolStatus;
            EmployeeId = employeeId;
            LogReasons = logReasons;
            ForceHistoryRecord = forceHistoryRecord;
        }
    }
}
