using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// The outcome of an operation: what happened (the condition code), where (the location code)
    /// and, optionally, details for the log and the operator.
    /// </summary>
    public class ConditionInfo
    {
        public ConditionCodes Condition { get; }
        public ConditionLocations Location { get; }
        public string Details { get; }

        //---------------------------------------------------------------------------------------------
        public ConditionInfo(ConditionCodes condition, ConditionLocations location, string details = null)
        {
            Condition = condition;
            Location = location;
            Details = details;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return string.IsNullOrEmpty(Details) ? $"{Condition} at {Location}" : $"{Condition} at {Location}: {Details}";
        }

        //---------------------------------------------------------------------------------------------
        public override string ToString() => LogInfo();
    }
}
