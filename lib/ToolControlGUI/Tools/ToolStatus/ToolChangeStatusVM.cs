using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>
    /// The status editor of one tool line: shows the tool's statuses and changes them on the tool
    /// (the change is saved by whoever owns the tool line).
    /// </summary>
    public class ToolChangeStatusVM : AbstractToolStatusControlVM
    {
        private static readonly ReadOnlyObservableCollection<ToolStatusDisplay> NoStatuses =
            new ReadOnlyObservableCollection<ToolStatusDisplay>(new ObservableCollection<ToolStatusDisplay>());

        private ToolDisplay mTool;
        private bool mViewsCreated;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the editor is shown on.</param>
        /// <param name="toolDisplayCache">The look-ups of the tool lines (the status types).</param>
        public ToolChangeStatusVM(IDisplayManagerInfo info, ToolDisplayCache toolDisplayCache)
            : base(info, toolDisplayCache?.StatusTypes)
        {
            AddStatusCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.EditInstanceStatusCommand)
            {
                CanExecuteDelegate = x => mTool != null && SelectedStatusType(x) != null,
                ExecuteDelegate = x => SelectStatusTypeCommand.Execute(SelectedStatusType(x))
            };
            DiagnosticsCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.EditInstanceStatusCommand)
            {
                CanExecuteDelegate = x => mTool != null,
                ExecuteDelegate = x => new MessageOverlayVM(StatusHistoryText(), mInfo).Launch()
            };
        }

        /// <summary>The tool edited, or null.</summary>
        public ToolDisplay Tool => mTool;

        public override ReadOnlyObservableCollection<ToolStatusDisplay> ToolStatusesCollection => mTool?.ToolStatusesCollection ?? NoStatuses;

        /// <summary>Gives the status type passed as the parameter, or the one current in the available types.</summary>
        public override ICommand AddStatusCommand { get; }

        /// <summary>Shows who gave each status of the tool and when.</summary>
        public override ICommand DiagnosticsCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Edits the tool, with the user's permissions at the device (indexed by <see cref="Permissions"/>).</summary>
        public void ChangeTool(ToolDisplay tool, bool[] permissions)
        {
            mTool = tool;
            mPermissions = permissions;
            ForgetStatusesGivenHere();
            OnPropertyChanged(nameof(Tool));
            OnPropertyChanged(nameof(ToolStatusesCollection));
            if (mViewsCreated)
            {
                CreateViews();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes the views of the statuses and of the status types (on the UI thread).</summary>
        public void CreateViews()
        {
            CreateToolStatusesCollectionViewSource();
            CreateAvailableStatusTypesCollectionView();
            mViewsCreated = true;
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnStatusTypeSelected(IScreenObject screenObjectDisplay)
        {
            mTool?.ActivateStatus((ToolStatuses)screenObjectDisplay.Id, mInfo.CurrentEmployee, null, StatusLogReasons.None);
        }

        //---------------------------------------------------------------------------------------------
        private IScreenObject SelectedStatusType(object parameter)
        {
            return parameter as IScreenObject ?? AvailableStatusTypesView?.CurrentItem as IScreenObject;
        }

        //---------------------------------------------------------------------------------------------
        private string StatusHistoryText()
        {
            List<string> lines = ToolStatusesCollection.Where(s => s.IsActive)
                .Select(s => $"{s.StatusType?.Name}: {s.Employee?.DisplayName ?? "-"} {s.ToolStatus.DateApplied.ToLocalTime():g}")
                .ToList();
            return $"{mTool?.ToolDescriptionString}\n{GUIStrings.Status}:\n" + (lines.Count == 0 ? GUIStrings.None : string.Join("\n", lines));
        }
    }
}
