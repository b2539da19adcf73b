using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlDevice;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.Pickup
{
	/// <summary>
	/// Status picker for a bag; the result goes back through the callback rather than being saved
	/// here.
	/// </summary>
	public class BagStatusSelectVM : AbstractToolStatusControlVM, IStandardOverlayContent, IDisposable
	{
		#region constructor
		private readonly Action<IEnumerable<WcfStatusType>> mFinishedCallback;
		public BagStatusSelectVM(IDisplayManagerInfo info, ToolDisplayCache infoCache, bool[] userPermissions, Action<IEnumerable<WcfStatusType>> finishedCallback)
			: base(info, infoCache.StatusTypes)
		{
			mFinishedCallback = finishedCallback;

			// GetStatusPermission is invoked in CTORs of base, base's base (AbstractToolVM) hence they need these values set here
			mPermissions = userPermissions;

			// Adding and diagnostics are never available here, so both commands always report that
			// they cannot run.
			AddStatusCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.BagStatusSelectAddStatus)
			{
				CanExecuteDelegate = _ => false,
				ExecuteDelegate = _ => { }
			};
			DiagnosticsCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.BagStatusSelectDiagnostics)
			{
				CanExecuteDelegate = _ => false,
				ExecuteDelegate = _ => { }
			};

			// The source must exist before the view sources are created, since those views wrap
			// this collection.
			mToolStatusesSource = new ObservableCollectionRange<ToolStatusDisplay>();
			ToolStatusesCollection = new ReadOnlyObservableCollection<ToolStatusDisplay>(mToolStatusesSource);

			CreateToolStatusesCollectionViewSource();
			CreateAvailableStatusTypesCollectionView();
		}
		#endregion

		#region Overridden abstract members

		/// <summary>
		/// AbstractToolStatusControlVM - Tool statuses that have been created.
		/// This sets the source for the ToolStatusesTableView.  This member creates
		/// the readonly collection backing.  Set mTool after this is set so that
		/// the collection gets a view source.
		/// </summary>
		/// <value>The tool statuses collection.</value>
		public override ReadOnlyObservableCollection<ToolStatusDisplay> ToolStatusesCollection { get; }
		private readonly ObservableCollectionRange<ToolStatusDisplay> mToolStatusesSource;

		private void ToolStatusChanged(ToolStatusDisplay toolStatus)
		{
			// Deleted statuses are dropped from the list; any other change only refreshes the
			// view.
			if (toolStatus?.IsDeleted == true)
			{
				mToolStatusesSource.Remove(toolStatus);
			}

			Refresh();
		}

		protected override bool GetStatusPermission(int statusId)
		{
			// The second value from GetStatusPermissions is ignored; only the yes or no answer
			// counts here.
			var (hasPermission, _) = GetStatusPermissions(statusId);
			return hasPermission;
		}

		protected override void OnStatusTypeSelected(IScreenObject screenObjectDisplay)
		{
			var typeId = screenObjectDisplay.Id;
			// The selected screen object's Id is taken to be a ToolStatuses value.
			var type = (ToolStatuses)typeId;
			mToolStatusesSource.ActivateStatus(type, -1, mStatusTypes, ToolStatusChanged, mInfo.CurrentEmployee);
		}

		/// <summary>
		/// Not used for this - stubbed out.
		/// </summary>
		/// <value>The add status command.</value>
		public override ICommand AddStatusCommand { get; }

		/// <summary>
		/// Diagnostic overlay is NOT shown during receive, hence we stub this out, too
		/// </summary>
		/// <value>The diagnostics command</value>
		public override ICommand DiagnosticsCommand { get; }

		#endregion

		#region IStandardOverlayContent

		public bool FinishRequest()
		{
			// Only active statuses are reported; an empty result means none were chosen, while
			// null means cancelled.
			mFinishedCallback?.Invoke(mToolStatusesSource
				.Where(ts => ts.IsActive)
				.Select(ts => ts.StatusType));
			return true;
		}

		public bool CancelRequest()
		{
			mFinishedCallback?.Invoke(null);
			return true;
		}
		public bool CanFinish => true;
		public bool CanCancel => true;

		#endregion

		public void Dispose()
		{
		}
	}
}
