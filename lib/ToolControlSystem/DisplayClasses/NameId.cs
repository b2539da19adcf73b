using ToolControlSystem.Interfaces;

namespace ToolControlSystem.DisplayClasses
{
    /// <summary>A name with a number, as a selectable item or button shows it.</summary>
    public class NameId : IScreenObject
    {
        /// <summary>The number of an item that stands for no record (e.g. a plain button).</summary>
        public const int None = -1;

        //---------------------------------------------------------------------------------------------
        public NameId(int id, string name)
        {
            Id = id;
            DisplayName = name;
        }

        public int Id { get; }

        public string DisplayName { get; }

        //---------------------------------------------------------------------------------------------
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
