namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>
    /// An item handled at a tool return kiosk (dropped off, delivered, picked up, received): a
    /// tool or an employee's personal tool, with the tool-in-process record it travels under.
    /// </summary>
    public interface IDropOffToolDisplay : IToolDisplay
    {
        /// <summary>The tool's ID, or the personal tool's ID for a personal tool.</summary>
        int ItemId { get; }

        /// <summary>Whether the item is an employee's personal tool.</summary>
        bool IsPersonalTool { get; }

        /// <summary>The tool-in-process record of the item, once known.</summary>
        int? InProcessId { get; set; }

        /// <summary>Undoes the status changes made on the item while choosing it.</summary>
        void UndoStatusChanges();
    }
}
