using System.Collections.ObjectModel;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>Something shown as a tool line on the screens and receipts: what it is and who holds it.</summary>
    public interface IToolDisplay
    {
        /// <summary>The line's first column: what tells the item apart (e.g. customer ID and serial number; a door number).</summary>
        string PrimaryGridData { get; }

        /// <summary>What the tool is (part number and description).</summary>
        string ToolDescriptionString { get; }

        /// <summary>Who holds the tool; empty (or null) when nobody does.</summary>
        string IssuedToolDescriptionString { get; }
    }

    /// <summary>A tool line with the statuses it shows, of the given status display type.</summary>
    public interface IToolDisplay<T> : IToolDisplay
    {
        ReadOnlyObservableCollection<T> ToolStatusesCollection { get; }
    }
}
