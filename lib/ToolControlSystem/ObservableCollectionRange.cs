using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using ToolControlGUI;

namespace ToolControlSystem
{
    /// <summary>
    /// A bindable collection that takes many items in one change: a bulk change raises one Reset
    /// instead of one event per item. Bulk changes run on the UI thread (inline when there is
    /// none), since the screens bind these collections; the optional change callback is told of
    /// every change with the collection as it is afterwards.
    /// </summary>
    public class ObservableCollectionRange<T> : ObservableCollection<T>
    {
        private readonly Action<ObservableCollectionRange<T>> mChangedCallback;
        private bool mSuppressNotification;

        //---------------------------------------------------------------------------------------------
        public ObservableCollectionRange()
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="items">The first items.</param>
        /// <param name="changedCallback">Called after every change of the collection, and once with the first items.</param>
        public ObservableCollectionRange(IEnumerable<T> items, Action<ObservableCollectionRange<T>> changedCallback = null)
            : base(items ?? Enumerable.Empty<T>())
        {
            mChangedCallback = changedCallback;
            mChangedCallback?.Invoke(this);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the items at the end with one Reset.</summary>
        /// <param name="items">The items to add.</param>
        /// <param name="onUiThread">False adds them on the calling thread (for a collection nothing shows yet).</param>
        public void AddRange(IEnumerable<T> items, bool onUiThread = true)
        {
            RunBulk(list =>
            {
                foreach (T item in items ?? Enumerable.Empty<T>())
                {
                    list.Add(item);
                }
            }, onUiThread);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Replaces all the items with <paramref name="items"/>, with one Reset.</summary>
        public void ClearAndAddRange(IEnumerable<T> items)
        {
            // Taken first: the new items may be computed from the old ones.
            List<T> newItems = (items ?? Enumerable.Empty<T>()).ToList();
            RunBulk(list =>
            {
                list.Clear();
                foreach (T item in newItems)
                {
                    list.Add(item);
                }
            }, true);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Lets <paramref name="modification"/> change the items without a notification for each
        /// change; the caller reports the changed items with <see cref="RefreshSingleItem"/>. When
        /// the number of items changes, one Reset is raised.
        /// </summary>
        public void ModifyCollection(Action<IList<T>> modification)
        {
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                CheckReentrancy();
                int oldCount = Items.Count;
                mSuppressNotification = true;
                try
                {
                    modification(Items);
                }
                finally
                {
                    mSuppressNotification = false;
                }
                if (oldCount != Items.Count)
                {
                    RaiseReset();
                }
                else
                {
                    mChangedCallback?.Invoke(this);
                }
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Reports that the item at <paramref name="index"/> was replaced (a Replace change), also
        /// from within <see cref="ModifyCollection"/>.
        /// </summary>
        public void RefreshSingleItem(int index, T oldItem, T newItem)
        {
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                base.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItem, oldItem, index));
            });
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (mSuppressNotification)
            {
                return;
            }
            base.OnCollectionChanged(e);
            mChangedCallback?.Invoke(this);
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!mSuppressNotification)
            {
                base.OnPropertyChanged(e);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void RunBulk(Action<IList<T>> change, bool onUiThread)
        {
            Action work = () =>
            {
                CheckReentrancy();
                mSuppressNotification = true;
                try
                {
                    change(Items);
                }
                finally
                {
                    mSuppressNotification = false;
                }
                RaiseReset();
            };
            if (onUiThread)
            {
                ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(work);
            }
            else
            {
                work();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
