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
        public string Details { get; set; }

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
        /// <summary>The condition as shown to a technician (in dialogs and the log): code, location and details.</summary>
        public string DevInfo() => LogInfo();

        //---------------------------------------------------------------------------------------------
        /// <summary>The condition as shown to the user: code and details, then where it happened.</summary>
        public string DisplayString()
        {
            return string.IsNullOrEmpty(Details)
                ? $"{Condition}\n({Location})"
                : $"{Condition}: {Details}\n({Location})";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The condition in one line for a message on the screen: the details when there are some, else the code.</summary>
        public string ShortDisplay => string.IsNullOrEmpty(Details) ? Condition.ToString() : Details;

        //---------------------------------------------------------------------------------------------
        public override string ToString() => LogInfo();
    }
}
