using System;
using System.ComponentModel;
using System.Windows.Data;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// Base of the tool lists of a location: the tools (built by the subclass), the view the screen
    /// shows them through, and the refresh that rebuilds the list when asked (or the first time)
    /// and then lets the subclass update what it derives from it. The list may be changed from any
    /// thread: the screen reads it under the list's lock.
    /// </summary>
    public abstract class AbstractToolListVM<T> : NotifyPropertyChangedBase, IDisposable where T : class, IToolDisplay
    {
        /// <summary>The display the list is shown on.</summary>
        protected readonly IDisplayManagerInfo mInfo;

        private readonly object mToolsLock = new object();
        private readonly int mLocationId;
        private bool mListBuilt;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the list is shown on.</param>
        /// <param name="locationId">The location whose tools are listed.</param>
        protected AbstractToolListVM(IDisplayManagerInfo info, int locationId)
        {
            mInfo = info;
            mLocationId = locationId;
            Tools = new ObservableCollectionRange<T>();
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(Tools, mToolsLock);
                ToolsView = CollectionViewSource.GetDefaultView(Tools);
                ToolsView.Filter = item => item is T tool && ToolsViewFilter(tool);
            });
        }

        /// <summary>The tools of the list.</summary>
        public ObservableCollectionRange<T> Tools { get; }

        /// <summary>The tools as the screen shows them (filtered by <see cref="ToolsViewFilter"/>).</summary>
        public ICollectionView ToolsView { get; private set; }

        /// <summary>The heading of the list's first column.</summary>
        public virtual string PrimaryHeader => GUIStrings.Tool;

        /// <summary>The location whose tools are listed.</summary>
        public int LocationId => mLocationId;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Rebuilds the list (when <paramref name="rebuildList"/> is set, or when it was never
        /// built), lets the subclass update what it derives, and shows the list again.
        /// </summary>
        protected virtual void Refresh(bool rebuildList = false)
        {
            bool rebuilt = false;
            lock (mToolsLock)
            {
                if (rebuildList || !mListBuilt)
                {
                    BuildToolsList(mLocationId);
                    mListBuilt = true;
                    rebuilt = true;
                }
            }
            RefreshSpecialHandler(rebuilt);
            ThreadHelper.RefreshOnUIThread(ToolsView);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Fills <see cref="Tools"/> with the tools of the location (called under the list's lock).</summary>
        protected abstract void BuildToolsList(int filteredLocationId);

        //---------------------------------------------------------------------------------------------
        /// <summary>Called after each refresh, with whether the list was rebuilt; the base tells the screen the list changed.</summary>
        protected virtual void RefreshSpecialHandler(bool listRebuilt)
        {
            OnPropertyChanged(nameof(Tools));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the screen shows the tool; by default it shows all.</summary>
        protected virtual bool ToolsViewFilter(T tool)
        {
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the work on the list under its lock (for changes made outside a refresh).</summary>
        protected void WithToolsLocked(Action work)
        {
            lock (mToolsLock)
            {
                work();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Empties the list.</summary>
        public virtual void Dispose()
        {
            lock (mToolsLock)
            {
                Tools.Clear();
            }
        }
    }
}
