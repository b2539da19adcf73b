namespace ToolControlSystem.Enums
{
    /// <summary>Building a ConditionInfo from a condition code.</summary>
    public static class ConditionCodesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The condition <paramref name="code"/> at <paramref name="location"/>, with optional details.</summary>
        public static ConditionInfo CodeInfo(this ConditionCodes code, ConditionLocations location, string details = null)
        {
            return new ConditionInfo(code, location, details);
        }
    }
}
