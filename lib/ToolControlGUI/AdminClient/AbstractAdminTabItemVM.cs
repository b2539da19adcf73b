using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Windows.Data;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.AdminClient
{
    /// <summary>
    /// Base of the administration tabs that list records of the display's database: the list is
    /// read again each time the tab is shown and can be filtered by a text.
    /// </summary>
    public abstract class AbstractAdminTabItemVM : NotifyPropertyChangedBase, IAdminTabItem, IDisposable
    {
        private readonly object mItemsLock = new object();
        private bool mIsSelected;
        private string mFilterText = string.Empty;
        private AdminListItem mSelectedItem;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the tab is shown on.</param>
        /// <param name="title">The tab's heading.</param>
        protected AbstractAdminTabItemVM(IDisplayManagerInfo info, string title)
        {
            Info = info;
            Title = title;
            Items = new ObservableCollection<AdminListItem>();
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(Items, mItemsLock);
                ItemsView = CollectionViewSource.GetDefaultView(Items);
                ItemsView.Filter = item => ((AdminListItem)item).Matches(mFilterText);
            });
        }

        /// <summary>The display the tab is shown on.</summary>
        public IDisplayManagerInfo Info { get; }

        /// <summary>The tab's heading.</summary>
        public string Title { get; }

        /// <summary>The records listed, as last read.</summary>
        public ObservableCollection<AdminListItem> Items { get; }

        /// <summary>The records shown (those matching the filter).</summary>
        public ICollectionView ItemsView { get; private set; }

        /// <summary>The record picked in the list, or null.</summary>
        public AdminListItem SelectedItem
        {
            get => mSelectedItem;
            set
            {
                mSelectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>The text the list is filtered by; empty shows all.</summary>
        public string FilterText
        {
            get => mFilterText;
            set
            {
                mFilterText = value ?? string.Empty;
                OnPropertyChanged(nameof(FilterText));
                OnPropertyChanged(nameof(IsFiltered));
                ThreadHelper.RefreshOnUIThread(ItemsView);
            }
        }

        public bool IsFiltered => !string.IsNullOrWhiteSpace(mFilterText);

        /// <summary>The tabs only show records, so they hold no changes.</summary>
        public virtual bool IsChanged => false;

        /// <summary>Setting it true reads the list again (in the background).</summary>
        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                bool becameSelected = value && !mIsSelected;
                mIsSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                if (becameSelected)
                {
                    ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Overlay, Info, Refresh);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        public void ClearFilters()
        {
            FilterText = string.Empty;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the records again and shows them (the picked one stays picked when it is still there).</summary>
        public void Refresh()
        {
            List<AdminListItem> items = DisplayDbReader.Read(Info, connection => LoadItems(connection).ToList()) ?? new List<AdminListItem>();
            int? selectedId = mSelectedItem?.Id;
            lock (mItemsLock)
            {
                Items.Clear();
                items.ForEach(Items.Add);
            }
            SelectedItem = items.FirstOrDefault(i => i.Id == selectedId);
            ThreadHelper.RefreshOnUIThread(ItemsView);
        }

        //---------------------------------------------------------------------------------------------
        public virtual void Dispose()
        {
            lock (mItemsLock)
            {
                Items.Clear();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The records of the tab, read through the open connection.</summary>
        protected abstract IEnumerable<AdminListItem> LoadItems(DbConnection connection);
    }
}
