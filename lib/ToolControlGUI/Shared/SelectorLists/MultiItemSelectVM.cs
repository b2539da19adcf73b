using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlGUI.Shared.SelectorLists
{
    /// <summary>
    /// Asks the user to choose from a list of items, shown a page (columns × rows) at a time.
    /// With single selection, choosing an item clears the others and — unless a Finish button is
    /// shown — answers at once; otherwise items toggle and Finish answers. The callback receives
    /// the chosen objects (<see cref="SelectableScreenObject.WrappedScreenObject"/>) in list order,
    /// or null when the user cancels, the list closes by timeout or the display clears its
    /// overlays; it is called once.
    /// </summary>
    public class MultiItemSelectVM : AbstractStandardDeviceOverlayVM
    {
        private readonly bool mSingleSelection;
        private readonly bool mAllowEmptySelection;
        private readonly int mItemsPerPage;
        private Action<List<IScreenObject>> mCallback;
        private int mPageIndex;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the list is shown on.</param>
        /// <param name="title">The question at the top.</param>
        /// <param name="items">The choices, in the order shown.</param>
        /// <param name="callback">Receives the chosen objects, or null when no choice was made.</param>
        /// <param name="singleSelection">Whether only one item can be chosen.</param>
        /// <param name="allowEmptySelection">Whether Finish is allowed with nothing chosen.</param>
        /// <param name="showSelectAllButtons">Whether "all" and "none" buttons are offered (multiple selection).</param>
        /// <param name="columns">Items per row of a page.</param>
        /// <param name="rows">Rows per page.</param>
        /// <param name="showFinishButton">Whether the choice is confirmed with Finish; without it a single selection answers at once.</param>
        /// <param name="noItemsMessage">The text shown when there is nothing to choose.</param>
        /// <param name="itemsHorizontalAlignment">Where the items sit across the page.</param>
        /// <param name="itemsVerticalAlignment">Where the items sit down the page.</param>
        public MultiItemSelectVM(IDisplayManagerInfo info, string title, IEnumerable<SelectableScreenObject> items,
            Action<List<IScreenObject>> callback, bool singleSelection = true, bool allowEmptySelection = false,
            bool showSelectAllButtons = false, int columns = 3, int rows = 2, bool showFinishButton = false,
            string noItemsMessage = null, HorizontalAlignment itemsHorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment itemsVerticalAlignment = VerticalAlignment.Stretch)
            : base(title, info)
        {
            mCallback = callback;
            mSingleSelection = singleSelection;
            mAllowEmptySelection = allowEmptySelection;
            ShowSelectAllButtons = showSelectAllButtons && !singleSelection;
            Columns = Math.Max(1, columns);
            Rows = Math.Max(1, rows);
            mItemsPerPage = Columns * Rows;
            ShowFinishButton = showFinishButton;
            NoItemsMessage = noItemsMessage;
            ItemsHorizontalAlignment = itemsHorizontalAlignment;
            ItemsVerticalAlignment = itemsVerticalAlignment;

            Items = new ReadOnlyCollection<SelectableScreenObject>((items ?? Enumerable.Empty<SelectableScreenObject>()).ToList());
            if (mSingleSelection)
            {
                // Only the first of several preselected items stays selected.
                foreach (SelectableScreenObject extra in Items.Where(i => i.IsSelected).Skip(1))
                {
                    extra.IsSelected = false;
                }
            }
            PageItems = new ObservableCollection<SelectableScreenObject>();
            FillPage();

            SelectItemCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && x is SelectableScreenObject,
                ExecuteDelegate = x => SelectItem(x as SelectableScreenObject)
            };
            NextPageCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => mPageIndex + 1 < PageCount,
                ExecuteDelegate = x => ChangePage(1)
            };
            PreviousPageCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => mPageIndex > 0,
                ExecuteDelegate = x => ChangePage(-1)
            };
            SelectAllCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => ShowSelectAllButtons && Items.Any(i => !i.IsSelected),
                ExecuteDelegate = x => SetAll(true)
            };
            SelectNoneCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => ShowSelectAllButtons && Items.Any(i => i.IsSelected),
                ExecuteDelegate = x => SetAll(false)
            };
        }

        /// <summary>All the choices, in the order shown.</summary>
        public ReadOnlyCollection<SelectableScreenObject> Items { get; }

        /// <summary>The choices on the page shown.</summary>
        public ObservableCollection<SelectableScreenObject> PageItems { get; }

        public int Columns { get; }

        public int Rows { get; }

        public bool ShowFinishButton { get; }

        public bool ShowSelectAllButtons { get; }

        /// <summary>The text shown when there is nothing to choose; null when there are items.</summary>
        public string NoItemsMessage { get; }

        public bool HasNoItems => Items.Count == 0;

        public HorizontalAlignment ItemsHorizontalAlignment { get; }

        public VerticalAlignment ItemsVerticalAlignment { get; }

        /// <summary>The number of pages (at least one).</summary>
        public int PageCount => Math.Max(1, (Items.Count + mItemsPerPage - 1) / mItemsPerPage);

        /// <summary>"page / pages" for the view.</summary>
        public string PageText => $"{mPageIndex + 1} / {PageCount}";

        /// <summary>Chooses (or, with multiple selection, toggles) the item given as parameter.</summary>
        public ICommand SelectItemCommand { get; }

        public ICommand NextPageCommand { get; }

        public ICommand PreviousPageCommand { get; }

        public ICommand SelectAllCommand { get; }

        public ICommand SelectNoneCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Whether Finish is enabled: by default when something is chosen, or always when an empty
        /// choice is allowed.
        /// </summary>
        protected virtual bool FinishCanExecute()
        {
            return mAllowEmptySelection || Items.Any(i => i.IsSelected);
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return FinishCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Answers with the chosen objects.</summary>
        protected override void FinishCommandExecute()
        {
            List<IScreenObject> chosen = Items.Where(i => i.IsSelected).Select(i => i.WrappedScreenObject).ToList();
            Log.Write($"{UserInstructions}: chosen {string.Join(", ", chosen.Select(c => c?.DisplayName))}");
            Action<List<IScreenObject>> callback = Interlocked.Exchange(ref mCallback, null);
            HardCancel(OverlayFinishTypes.OperationCompleted);
            callback?.Invoke(chosen);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A list that closes without a choice answers null.</summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------------
        private void SelectItem(SelectableScreenObject item)
        {
            if (item == null || IsFinished)
            {
                return;
            }
            if (mSingleSelection)
            {
                foreach (SelectableScreenObject other in Items.Where(i => i != item))
                {
                    other.IsSelected = false;
                }
                item.IsSelected = true;
                if (!ShowFinishButton)
                {
                    FinishCommandExecute();
                    return;
                }
            }
            else
            {
                item.IsSelected = !item.IsSelected;
            }
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        private void SetAll(bool selected)
        {
            foreach (SelectableScreenObject item in Items)
            {
                item.IsSelected = selected;
            }
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        private void ChangePage(int step)
        {
            int page = Math.Min(Math.Max(0, mPageIndex + step), PageCount - 1);
            if (page != mPageIndex)
            {
                mPageIndex = page;
                FillPage();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void FillPage()
        {
            List<SelectableScreenObject> page = Items.Skip(mPageIndex * mItemsPerPage).Take(mItemsPerPage).ToList();
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                PageItems.Clear();
                foreach (SelectableScreenObject item in page)
                {
                    PageItems.Add(item);
                }
            });
            OnPropertyChanged(nameof(PageText));
            ThreadHelper.RefreshCommandCanExecute();
        }
    }
}
