namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>What the RFID scan of a locker compares against: an active tool, its tag and whether (and to whom) it is issued.</summary>
    public class ToolTagStateData
    {
        public int ToolId { get; }
        public string Tag { get; }
        public bool IsIssued { get; }
        /// <summary>The employee holding the tool (the earliest issue), or null.</summary>
        public int? IssuedEmployeeId { get; }

        //---------------------------------------------------------------------------------------------
        public ToolTagStateData(int toolId, string tag, bool isIssued, int? issuedEmployeeId)
        {
            ToolId = toolId;
            Tag = tag;
            IsIssued = isIssued;
            IssuedEmployeeId = issuedEmployeeId;
        }
    }
}
