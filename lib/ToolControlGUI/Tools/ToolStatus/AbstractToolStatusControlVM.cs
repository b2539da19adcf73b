using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Common;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>
    /// Base of the status editors: the statuses shown (by the subclass), the status types the user
    /// may still give, and the commands to give one and to clear one. Who may do what comes from
    /// the user's permissions at the device (indexed by <see cref="Permissions"/>), by the rules of
    /// <see cref="ToolStatusRules"/>; a status given in the same editor may always be cleared again.
    /// </summary>
    public abstract class AbstractToolStatusControlVM : NotifyPropertyChangedBase
    {
        /// <summary>The display the editor is shown on.</summary>
        protected readonly IDisplayManagerInfo mInfo;

        /// <summary>Every status type.</summary>
        protected readonly IReadOnlyList<WcfStatusType> mStatusTypes;

        /// <summary>The user's permissions at the device, indexed by <see cref="Permissions"/>; null for none.</summary>
        protected bool[] mPermissions;

        private readonly ObservableCollection<IScreenObject> mAvailableStatusTypes = new ObservableCollection<IScreenObject>();
        private readonly HashSet<int> mGivenHere = new HashSet<int>();

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the editor is shown on.</param>
        /// <param name="statusTypes">Every status type.</param>
        protected AbstractToolStatusControlVM(IDisplayManagerInfo info, IReadOnlyList<WcfStatusType> statusTypes)
        {
            mInfo = info;
            mStatusTypes = statusTypes ?? new List<WcfStatusType>();
            SelectStatusTypeCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.EditInstanceStatusCommand)
            {
                CanExecuteDelegate = x => x is IScreenObject type && GetStatusPermission(type.Id),
                ExecuteDelegate = x => GiveStatus((IScreenObject)x)
            };
            ClearStatusCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.EditInstanceStatusCommand)
            {
                CanExecuteDelegate = x => x is ToolStatusDisplay status && status.IsActive && CanClearStatus(status),
                ExecuteDelegate = x => ClearStatus((ToolStatusDisplay)x)
            };
        }

        /// <summary>The statuses of the tool (or item) edited.</summary>
        public abstract ReadOnlyObservableCollection<ToolStatusDisplay> ToolStatusesCollection { get; }

        /// <summary>The statuses shown: those of <see cref="ToolStatusesCollection"/> still active.</summary>
        public ICollectionView ToolStatusesView { get; private set; }

        /// <summary>The status types the user may give that are not shown yet (as <see cref="IScreenObject"/>s).</summary>
        public ICollectionView AvailableStatusTypesView { get; private set; }

        /// <summary>Gives the status type passed as the parameter.</summary>
        public ICommand SelectStatusTypeCommand { get; }

        /// <summary>Clears the status passed as the parameter.</summary>
        public ICommand ClearStatusCommand { get; }

        /// <summary>Adds a status.</summary>
        public abstract ICommand AddStatusCommand { get; }

        /// <summary>Shows more about the statuses.</summary>
        public abstract ICommand DiagnosticsCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the statuses and the status types again.</summary>
        public virtual void Refresh()
        {
            RefreshAvailableStatusTypes();
            ThreadHelper.RefreshOnUIThread(ToolStatusesView);
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The user chose a status type to give.</summary>
        protected abstract void OnStatusTypeSelected(IScreenObject screenObjectDisplay);

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the user may give the status type.</summary>
        protected virtual bool GetStatusPermission(int statusId)
        {
            return GetStatusPermissions(statusId).HasPermission;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the user may give the status type, and whether they may clear it (see the class).</summary>
        protected (bool HasPermission, bool CanClear) GetStatusPermissions(int statusId)
        {
            if (mPermissions == null || !ToolStatusRules.IsGivenByHand(statusId))
            {
                return (false, false);
            }
            return (true, ToolStatusRules.MayClear(mPermissions));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the user may clear the status: a status they may clear, or one given in this editor.</summary>
        protected virtual bool CanClearStatus(ToolStatusDisplay status)
        {
            int statusId = status.ToolStatus.StatusID;
            return (mGivenHere.Contains(statusId) && ToolStatusRules.IsGivenByHand(statusId)) || GetStatusPermissions(statusId).CanClear;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Forgets which statuses were given in this editor (a new item is edited).</summary>
        protected void ForgetStatusesGivenHere()
        {
            mGivenHere.Clear();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes the view of the statuses (on the UI thread); call once the statuses collection exists.</summary>
        protected void CreateToolStatusesCollectionViewSource()
        {
            ReadOnlyObservableCollection<ToolStatusDisplay> statuses = ToolStatusesCollection;
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                ToolStatusesView = new CollectionViewSource { Source = statuses }.View;
                ToolStatusesView.Filter = x => x is ToolStatusDisplay status && status.IsActive;
            });
            OnPropertyChanged(nameof(ToolStatusesView));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes the view of the status types the user may give (on the UI thread) and fills it.</summary>
        protected void CreateAvailableStatusTypesCollectionView()
        {
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                AvailableStatusTypesView = CollectionViewSource.GetDefaultView(mAvailableStatusTypes);
            });
            OnPropertyChanged(nameof(AvailableStatusTypesView));
            RefreshAvailableStatusTypes();
        }

        //---------------------------------------------------------------------------------------------
        private void GiveStatus(IScreenObject statusType)
        {
            mGivenHere.Add(statusType.Id);
            OnStatusTypeSelected(statusType);
            Refresh();
        }

        //---------------------------------------------------------------------------------------------
        private void ClearStatus(ToolStatusDisplay status)
        {
            Log.Write($"Status {status.StatusType?.Name} ({status.ToolStatus.StatusID}) of tool {status.ToolStatus.ToolID} cleared by {mInfo?.CurrentEmployee?.Id}");
            status.Clear();
            Refresh();
        }

        //---------------------------------------------------------------------------------------------
        private void RefreshAvailableStatusTypes()
        {
            ReadOnlyObservableCollection<ToolStatusDisplay> statuses = ToolStatusesCollection;
            List<IScreenObject> available = mStatusTypes
                .Where(t => GetStatusPermission(t.Id) && (statuses == null || !statuses.Any(s => s.IsActive && s.ToolStatus.StatusID == t.Id)))
                .OrderBy(t => t.Name)
                .Select(t => (IScreenObject)new NameId(t.Id, t.Name))
                .ToList();
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                mAvailableStatusTypes.Clear();
                available.ForEach(mAvailableStatusTypes.Add);
            });
        }
    }
}
