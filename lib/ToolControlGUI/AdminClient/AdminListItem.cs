namespace ToolControlGUI.AdminClient
{
    /// <summary>A record listed on an administration tab: its ID, its name and a text with its details.</summary>
    public class AdminListItem
    {
        //---------------------------------------------------------------------------------------------
        public AdminListItem(int id, string name, string details)
        {
            Id = id;
            Name = name ?? string.Empty;
            Details = details ?? string.Empty;
        }

        public int Id { get; }

        public string Name { get; }

        public string Details { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the filter text appears in the name or the details (case ignored); an empty filter matches all.</summary>
        public bool Matches(string filterText)
        {
            if (string.IsNullOrWhiteSpace(filterText))
            {
                return true;
            }
            string text = filterText.Trim();
            return Name.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0
                || Details.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0
                || Id.ToString() == text;
        }

        //---------------------------------------------------------------------------------------------
        public override string ToString()
        {
            return Name;
        }
    }
}
