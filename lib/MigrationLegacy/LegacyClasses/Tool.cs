namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// A tool of the older software. Its part number and description were kept in the first two
    /// user-defined fields; PocketID is the legacy pocket the tool is trained into (null for a tool
    /// without a pocket, e.g. in a locker).
    /// </summary>
    public class Tool
    {
        public int? PocketID { get; set; }
        public string PartNumber { get; set; }
        public string ToolName { get; set; }
        public string UserDefined01 { get; set; }
        public string UserDefined02 { get; set; }

        /// <summary>The colour tag code; negative values mean none.</summary>
        public int? ColorTag { get; set; }

        /// <summary>The RFID tag.</summary>
        public string Tag { get; set; }
    }
}
