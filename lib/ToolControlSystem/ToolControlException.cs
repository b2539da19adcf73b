using System;

namespace ToolControlSystem
{
    /// <summary>An exception that carries the condition that ended the operation.</summary>
    public class ToolControlException : Exception
    {
        public ConditionInfo Condition { get; }

        //---------------------------------------------------------------------------------------------
        public ToolControlException(ConditionInfo condition, Exception innerException = null)
            : base(condition?.LogInfo(), innerException)
        {
            Condition = condition;
        }
    }
}
