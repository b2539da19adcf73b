namespace ToolControlGUI.AdminClient
{
    /// <summary>The manager of one tab of the administration screen.</summary>
    public interface IAdminTabItem
    {
        /// <summary>Whether the tab is the one shown (it refreshes when it becomes shown).</summary>
        bool IsSelected { get; set; }

        /// <summary>Whether the tab holds changes not saved.</summary>
        bool IsChanged { get; }

        /// <summary>Whether a filter hides some of the tab's items.</summary>
        bool IsFiltered { get; }

        /// <summary>Shows all items again.</summary>
        void ClearFilters();
    }
}
