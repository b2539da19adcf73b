using ToolControlSystem.Interfaces;

namespace ToolControlGUI.Shared.SelectorLists
{
    /// <summary>A plain choice for the selectors: an id and the text shown for it.</summary>
    public class NameId : IScreenObject
    {
        /// <summary>The id of a choice that stands for no record (e.g. a command button).</summary>
        public const int None = -1;

        //---------------------------------------------------------------------------------------------
        public NameId(int id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        public int Id { get; }

        public string DisplayName { get; }

        //---------------------------------------------------------------------------------------------
        public override string ToString() => DisplayName;
    }
}
