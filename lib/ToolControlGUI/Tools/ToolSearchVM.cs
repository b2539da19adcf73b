using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Employees;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools.Filters;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// The tool search: the tools of a list, narrowed by a search text (part number, description,
    /// customer ID, serial number, holder) and by the filters that are active; a tool found can be
    /// opened, or its statuses edited. The search starts with the filter of its mode active (and
    /// narrowed to the employee, when one is given).
    /// </summary>
    public class ToolSearchVM : AbstractStandardDeviceOverlayVM
    {
        private readonly int? mInitialEmployeeId;
        private string mSearchText = string.Empty;

        //---------------------------------------------------------------------------------------------
        /// <param name="tools">The tools searched.</param>
        /// <param name="info">The display the search is shown on.</param>
        /// <param name="mode">The filter active at the start.</param>
        /// <param name="initialEmployeeId">The employee the start filter is narrowed to; null for all.</param>
        /// <param name="sessionEmployee">The employee of the session.</param>
        public ToolSearchVM(ICollection<ToolDisplay> tools, IDisplayManagerInfo info, FilterInventoryPreActivateModes mode, int? initialEmployeeId,
            WcfEmployee sessionEmployee)
            : base(GUIStrings.Tools, info)
        {
            Tools = tools?.ToList() ?? new List<ToolDisplay>();
            mInitialEmployeeId = initialEmployeeId;
            SessionEmployee = sessionEmployee;

            AvailableFilters = new ObservableCollection<ToolDisplayFilter>
            {
                new ToolDisplayPredicateFilter(GUIStrings.Issued, t => mInitialEmployeeId.HasValue ? t.IsIssuedForEmployee(mInitialEmployeeId) : t.IsIssued)
                {
                    IsActive = mode == FilterInventoryPreActivateModes.IssuedTools
                },
                new ToolDisplayPredicateFilter(GUIStrings.Alert, t => t.IsStatusAlerted)
                {
                    IsActive = mode == FilterInventoryPreActivateModes.AlertedTools
                },
                new ToolDisplayPredicateFilter(GUIStrings.Verifying, t => t.GetToolStatusDisplay(ToolStatuses.NeedsVerified) != null
                                                                         && (!mInitialEmployeeId.HasValue || t.IsIssuedForEmployee(mInitialEmployeeId)))
                {
                    IsActive = mode == FilterInventoryPreActivateModes.VerificationNeeded
                },
            };
            foreach (ToolDisplayFilter filter in AvailableFilters)
            {
                filter.Changed += (sender, e) => ThreadHelper.RefreshOnUIThread(FilteredView);
            }
            AvailableFilters.CollectionChanged += (sender, e) =>
            {
                foreach (ToolDisplayFilter filter in e.NewItems?.OfType<ToolDisplayFilter>() ?? Enumerable.Empty<ToolDisplayFilter>())
                {
                    filter.Changed += (s, a) => ThreadHelper.RefreshOnUIThread(FilteredView);
                }
                ThreadHelper.RefreshOnUIThread(FilteredView);
            };

            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                FilteredView = new CollectionViewSource { Source = Tools }.View;
                FilteredView.Filter = x => x is ToolDisplay tool && Matches(tool);
            });

            EditInstanceCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.ToolList_EditInstance)
            {
                CanExecuteDelegate = x => x is ToolDisplay,
                ExecuteDelegate = x =>
                {
                    ThreadHelper.MoveCurrentToOnUIThread(FilteredView, x);
                    LaunchEditInstanceOverlay();
                }
            };
            EditInstanceStatusCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.ToolListVM_EditInstanceStatusCommandExecute)
            {
                CanExecuteDelegate = x => EditInstanceStatusCommandCanExecute,
                ExecuteDelegate = EditInstanceStatusCommandExecute
            };
        }

        /// <summary>The tools searched.</summary>
        public IReadOnlyList<ToolDisplay> Tools { get; }

        /// <summary>The employee of the session.</summary>
        public WcfEmployee SessionEmployee { get; }

        /// <summary>The filters offered.</summary>
        public ObservableCollection<ToolDisplayFilter> AvailableFilters { get; }

        /// <summary>The tools found.</summary>
        public ICollectionView FilteredView { get; private set; }

        /// <summary>The search text (bound two-way).</summary>
        public string SearchText
        {
            get => mSearchText;
            set
            {
                mSearchText = value ?? string.Empty;
                OnPropertyChanged(nameof(SearchText));
                ThreadHelper.RefreshOnUIThread(FilteredView);
            }
        }

        /// <summary>Opens the tool given as the parameter.</summary>
        public ICommand EditInstanceCommand { get; }

        /// <summary>Edits the statuses of the tool given as the parameter.</summary>
        public ICommand EditInstanceStatusCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the tool overlay on the tools found, at the current one.</summary>
        protected virtual void LaunchEditInstanceOverlay()
        {
            new CommitToolOverlayVM(Info, SessionEmployee, FilteredView).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the quick status editor of the tool (its changes are saved).</summary>
        protected virtual void EditInstanceStatusCommandExecute(object selectedItem)
        {
            (selectedItem as ToolDisplay)?.LaunchQuickStatusEditor(Info);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether statuses can be edited: while a real employee uses the display.</summary>
        protected virtual bool EditInstanceStatusCommandCanExecute => SessionEmployee != null && SessionEmployee.Id != EmployeeDefaults.EmployeeLocked.Id;

        //---------------------------------------------------------------------------------------------
        private bool Matches(ToolDisplay tool)
        {
            if (AvailableFilters.Any(f => f.IsActive && !f.Matches(tool)))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(mSearchText))
            {
                return true;
            }
            string text = mSearchText.Trim();
            return new[] { tool.ToolDescriptionString, tool.PrimaryGridData, tool.IssuedToolDescriptionString, tool.ToolInfo.Tag }
                .Any(field => field != null && field.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
