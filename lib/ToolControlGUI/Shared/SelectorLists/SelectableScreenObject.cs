using Common;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Interfaces;

namespace ToolControlGUI.Shared.SelectorLists
{
    /// <summary>
    /// A choice in a selector list: the object offered (<see cref="WrappedScreenObject"/>), shown
    /// by its display name, and whether it is selected.
    /// </summary>
    public class SelectableScreenObject : NotifyPropertyChangedBase, IScreenObject
    {
        private bool mIsSelected;

        //---------------------------------------------------------------------------------------------
        /// <param name="screenObject">The object offered.</param>
        /// <param name="isSelected">Whether it starts selected.</param>
        public SelectableScreenObject(IScreenObject screenObject, bool isSelected = false)
        {
            WrappedScreenObject = screenObject;
            mIsSelected = isSelected;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A plain choice (a <see cref="NameId"/>).</summary>
        public SelectableScreenObject(int id, string displayName, bool isSelected = false)
            : this(new NameId(id, displayName), isSelected)
        {
        }

        /// <summary>The object offered; the selector hands it back when it is chosen.</summary>
        public IScreenObject WrappedScreenObject { get; }

        public int Id => WrappedScreenObject?.Id ?? NameId.None;

        public string DisplayName => WrappedScreenObject?.DisplayName ?? string.Empty;

        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        public override string ToString() => DisplayName;
    }
}
