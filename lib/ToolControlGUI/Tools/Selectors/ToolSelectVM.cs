using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools.Selectors
{
    /// <summary>
    /// An overlay where the user picks items from a list: the items offered (not selected), the
    /// items picked (selected) and, for information, items that cannot be picked. Finish (enabled
    /// once something is picked) gives the items picked to the callback; any other end gives it
    /// null; the callback is called once.
    /// </summary>
    public class ToolSelectVM<T> : AbstractStandardDeviceOverlayVM where T : class, IToolDisplay
    {
        private readonly object mCollectionsLock = new object();
        private Action<List<T>> mCallback;
        private List<T> mResult;
        private bool mItemsIsEmpty;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="userInstructions">The text at the top.</param>
        /// <param name="notSelectedHeader">The heading of the items offered.</param>
        /// <param name="selectedHeader">The heading of the items picked.</param>
        /// <param name="availableTools">The items offered.</param>
        /// <param name="unavailableTools">Items shown that cannot be picked; null for none.</param>
        /// <param name="finishLabel">The label of the Finish button; null for the standard one.</param>
        /// <param name="callback">Gets the items picked, or null, once.</param>
        /// <param name="emptySectionPrompt">What an empty section says; null for the standard text.</param>
        /// <param name="speakUserInstructions">Whether the instructions are spoken when the overlay shows.</param>
        public ToolSelectVM(IDisplayManagerInfo info, string userInstructions, string notSelectedHeader, string selectedHeader,
            IEnumerable<T> availableTools, IEnumerable<T> unavailableTools, string finishLabel = null, Action<List<T>> callback = null,
            string emptySectionPrompt = null, bool speakUserInstructions = false)
            : base(userInstructions, info, speakUserInstructions: speakUserInstructions)
        {
            NotSelectedHeader = notSelectedHeader;
            SelectedHeader = selectedHeader;
            FinishLabel = finishLabel ?? GUIStrings.OK;
            EmptySectionPrompt = emptySectionPrompt ?? GUIStrings.Empty;
            mCallback = callback;

            NotSelectedCollection = new ObservableCollectionRange<T>(availableTools?.Where(t => t != null) ?? Enumerable.Empty<T>());
            SelectedCollection = new ObservableCollectionRange<T>();
            UnavailableCollection = new ObservableCollectionRange<T>(unavailableTools?.Where(t => t != null) ?? Enumerable.Empty<T>());
            mItemsIsEmpty = NotSelectedCollection.Count == 0 && UnavailableCollection.Count == 0;
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(NotSelectedCollection, mCollectionsLock);
                BindingOperations.EnableCollectionSynchronization(SelectedCollection, mCollectionsLock);
                BindingOperations.EnableCollectionSynchronization(UnavailableCollection, mCollectionsLock);
            });

            SelectCommand = NewCommand(x => x is T item && NotSelectedCollection.Contains(item), x => SelectCommandExecute((T)x));
            ClearCommand = NewCommand(x => x is T item && SelectedCollection.Contains(item), x => ClearCommandExecute((T)x));
            SelectAllCommand = NewCommand(x => NotSelectedCollection.Count > 0, x => SelectAllCommandExecute());
            ClearAllCommand = NewCommand(x => SelectedCollection.Count > 0, x => ClearAllCommandExecute());
            SpecialFunctionCommand = NewCommand(x => SpecialFunctionCommandCanExecute, x => SpecialFunctionCommandExecute());
        }

        public string NotSelectedHeader { get; }

        public string SelectedHeader { get; }

        public string FinishLabel { get; }

        /// <summary>What an empty section says.</summary>
        public string EmptySectionPrompt { get; }

        /// <summary>The heading of the items' first column.</summary>
        public virtual string PrimaryHeader => GUIStrings.Tool;

        /// <summary>The items offered.</summary>
        public ObservableCollectionRange<T> NotSelectedCollection { get; }

        /// <summary>The items picked.</summary>
        public ObservableCollectionRange<T> SelectedCollection { get; }

        /// <summary>The items shown that cannot be picked.</summary>
        public ObservableCollectionRange<T> UnavailableCollection { get; }

        /// <summary>Whether there is nothing to pick from (the screen then says so).</summary>
        public bool ItemsIsEmpty
        {
            get => mItemsIsEmpty;
            set
            {
                mItemsIsEmpty = value;
                OnPropertyChanged(nameof(ItemsIsEmpty));
            }
        }

        /// <summary>Picks the item given as the parameter.</summary>
        public ICommand SelectCommand { get; }

        /// <summary>Puts the item given as the parameter back among those offered.</summary>
        public ICommand ClearCommand { get; }

        public ICommand SelectAllCommand { get; }

        public ICommand ClearAllCommand { get; }

        /// <summary>The overlay's extra function (see <see cref="SpecialFunctionLabel"/>).</summary>
        public ICommand SpecialFunctionCommand { get; }

        /// <summary>The command a tap on an item offered runs; by default it picks the item.</summary>
        public virtual ICommand EditNotSelectedInstanceCommand => SelectCommand;

        /// <summary>The command a tap on an item picked runs; by default it puts it back.</summary>
        public virtual ICommand EditSelectedInstanceCommand => ClearCommand;

        /// <summary>The label of the extra function's button; null (the default) hides it.</summary>
        public virtual string SpecialFunctionLabel => null;

        /// <summary>Whether the extra function can run; by default there is none.</summary>
        protected virtual bool SpecialFunctionCommandCanExecute => false;

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the extra function; an overlay without one only logs the request.</summary>
        protected virtual void SpecialFunctionCommandExecute()
        {
            Log.Write($"{GetType().Name} has no special function");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Moves the item to those picked.</summary>
        protected virtual void SelectCommandExecute(T tool)
        {
            lock (mCollectionsLock)
            {
                if (NotSelectedCollection.Remove(tool) && !SelectedCollection.Contains(tool))
                {
                    SelectedCollection.Add(tool);
                }
            }
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Moves the item back to those offered.</summary>
        protected virtual void ClearCommandExecute(T tool)
        {
            lock (mCollectionsLock)
            {
                if (SelectedCollection.Remove(tool) && !NotSelectedCollection.Contains(tool))
                {
                    NotSelectedCollection.Add(tool);
                }
            }
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Picks every item offered.</summary>
        protected virtual void SelectAllCommandExecute()
        {
            lock (mCollectionsLock)
            {
                List<T> items = NotSelectedCollection.ToList();
                NotSelectedCollection.Clear();
                SelectedCollection.AddRange(items.Where(i => !SelectedCollection.Contains(i)).ToList());
            }
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Puts every item picked back.</summary>
        protected virtual void ClearAllCommandExecute()
        {
            lock (mCollectionsLock)
            {
                List<T> items = SelectedCollection.ToList();
                SelectedCollection.Clear();
                NotSelectedCollection.AddRange(items.Where(i => !NotSelectedCollection.Contains(i)).ToList());
            }
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finish is enabled once something is picked.</summary>
        protected override bool FinishCommandCanExecute()
        {
            return SelectedCollection.Count > 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Keeps the items picked for the callback, then closes.</summary>
        protected override void FinishCommandExecute()
        {
            lock (mCollectionsLock)
            {
                mResult = SelectedCollection.ToList();
            }
            Log.Write($"{GetType().Name}: {mResult.Count} picked");
            base.FinishCommandExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Gives the callback the items picked (null unless finished by the user).</summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            Action<List<T>> callback = mCallback;
            mCallback = null;
            callback?.Invoke(FinishType == OverlayFinishTypes.OperationCompleted ? mResult : null);
        }

        //---------------------------------------------------------------------------------------------
        private AdvancedCommand NewCommand(Func<object, bool> canExecute, Action<object> execute)
        {
            return new AdvancedCommand(Info?.ErrorHandlerFactory, ConditionLocations.ToolSelect, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && canExecute(x),
                ExecuteDelegate = execute
            };
        }
    }
}
