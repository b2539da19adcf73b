/*
 * Holds the state and outcome of one login attempt, which the login state manager fills in step by
 * step and hands to its completion callback.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Login
{
    public class LogInCompleteData
    {
        public WcfEmployee Employee { get; set; }
        public WcfLocation WorkLocation { get; set; }
        public int? WorkLocationParentId { get; set; }
        public WcfLocationGeneric LocationGeneric { get; set; }
        public string WorkOrder { get; set; }
        /// <summary>
        /// Set by AdvanceLogInProcess when the steps finish or abort, just before the callback
        /// runs.
        /// </summary>
        public ConditionCodes Result { get; set; }
        /// <summary>
        /// True when the hardware login answered DEVICE_AUTHENTICATION_BYPASSED.
        /// </summary>
        public bool HardwareBypassed { get; set; }
        public bool AuditMode { get; set; }
        public string SpecialLogData { get; set; }

        /// <summary>
        /// Copy the data members, not reference
        /// </summary>
        /// <returns></returns>
        public LogInCompleteData Copy()
        {
            // Shallow copy: Employee, WorkLocation and LocationGeneric still refer to the same
            // objects as the original.
            return new LogInCompleteData()
            {
                Employee = Employee,
                WorkLocation = WorkLocation,
                WorkLocationParentId = WorkLocationParentId,
                LocationGeneric = LocationGeneric,
                WorkOrder = WorkOrder,
                Result = Result,
                HardwareBypassed = HardwareBypassed,
                AuditMode = AuditMode,
                SpecialLogData = SpecialLogData
            };
        }
    }
}
