using System;
using Common;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlGUI.Tools.Filters
{
    /// <summary>A filter a tool search offers: when active, only the tools it matches are shown.</summary>
    public abstract class ToolDisplayFilter : NotifyPropertyChangedBase
    {
        private bool mIsActive;

        //---------------------------------------------------------------------------------------------
        /// <param name="name">The filter's name, as its button shows it.</param>
        protected ToolDisplayFilter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>Whether the filter applies (bound two-way by its button).</summary>
        public bool IsActive
        {
            get => mIsActive;
            set
            {
                if (mIsActive != value)
                {
                    mIsActive = value;
                    OnPropertyChanged(nameof(IsActive));
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>Raised when what the filter matches changes.</summary>
        public event EventHandler Changed;

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the filter matches the tool.</summary>
        public abstract bool Matches(ToolDisplay tool);

        //---------------------------------------------------------------------------------------------
        /// <summary>Tells the search that what the filter matches changed.</summary>
        protected void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>A filter given by a test of the tool.</summary>
    public class ToolDisplayPredicateFilter : ToolDisplayFilter
    {
        private readonly Func<ToolDisplay, bool> mPredicate;

        //---------------------------------------------------------------------------------------------
        public ToolDisplayPredicateFilter(string name, Func<ToolDisplay, bool> predicate)
            : base(name)
        {
            mPredicate = predicate;
        }

        //---------------------------------------------------------------------------------------------
        public override bool Matches(ToolDisplay tool)
        {
            return mPredicate(tool);
        }
    }
}
