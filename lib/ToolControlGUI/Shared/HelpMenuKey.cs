// Member names are those the first-commit callers in src/ use.
namespace ToolControlGUI.Shared
{
    /// <summary>The help topic of a standard overlay.</summary>
    public enum HelpMenuKey
    {
        None = 0,
        ComingSoon,
        NoHelpFound,
        HelpKeyUnknown,
    }
}
