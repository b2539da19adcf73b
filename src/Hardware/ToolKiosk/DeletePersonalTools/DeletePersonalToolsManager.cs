/*
 * Runs the kiosk workflow that deletes the current employee's personal tools, with the base class
 * running the four steps in MakeTaskList in order: load candidates from the service, let the user
 * pick, send the deletion, then show a summary. Every step finishes by calling NextTask. A step
 * may pass a ConditionInfo when the user cancels or picks nothing. Candidates and the user's
 * selection are kept in fields so that later steps can read what earlier steps produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools.Selectors;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.DeletePersonalTools {
	//==========================================================================================
	public class DeletePersonalToolsManager: AbstractToolReturnWorkFlow {
		//--------------------------------------
		private readonly ToolDisplayCache                    mToolDisplayCache;
		private          List<DropOffPersonalTool>            mSelectedTools;
		/// <summary>
		/// Filled in place by GetInfoFromService and handed to the selection screen as the same
		/// list instance.
		/// </summary>
		private readonly List<DropOffPersonalTool>            mDeleteCandidates = new List<DropOffPersonalTool>();
		//--------------------------------------
		public DeletePersonalToolsManager( IDeviceInfo info, ToolDisplayCache toolDisplayCache )
				: base( info ) {
			mToolDisplayCache = toolDisplayCache;
		}
		//--------------------------------------
		protected override List<Action> MakeTaskList( ) => new List<Action> {
				GetInfoFromService,
				SelectDeleteTools,
				DeleteSelectedTools,
				FinalUserFeedback
		};
		//---------------------------------------
		private void GetInfoFromService( ) {
			new PleaseWaitVM( ( ) => {
				ServiceOperationWrapper.TryServiceOp_Exception( mInfo, ConditionLocations.DeletePersonalTools_GetPersonalToolCandidatesList, ( ) => {
					var service = mInfo.ServiceInterface;
					// Each service record is wrapped in a DropOffPersonalTool that shares the
					// display cache and gets null as its third argument.
					mDeleteCandidates.AddRange( service.GetPersonalToolDropOffCandidatesList( mInfo.CurrentEmployee.Id ).Select( pt => new DropOffPersonalTool( pt, mToolDisplayCache, null ) ) );
					Log.Write( $"Loaded {mDeleteCandidates.Count()} Delete Personal Tool Candidates" );
				} );

				// The workflow advances once the wrapped service call returns. The cancel callback
				// below advances instead with a Cancelled condition for this location.
				NextTask();
			}, GUIStrings.Downloading, mInfo, ConditionLocations.DeletePersonalTools_GetPersonalToolCandidatesList, null, false, ( ) => NextTask( new ConditionInfo( ConditionCodes.Cancelled, ConditionLocations.DeletePersonalTools_GetPersonalToolCandidatesList ) ) ).Launch();
		}
		//---------------------------------------
		private void SelectDeleteTools( ) {
			ThreadHelper.BackgroundTaskWithDisplayHandler( ConditionLocations.DeletePersonalTools_Select, mInfo, ( ) => {
				new DeletePersonalToolsSelectVM( mDeleteCandidates, mInfo, t => {
					// A null or empty result gives 0. For example, picking nothing leads to
					// NoToolsSelected, while picking three tools passes a null condition and moves
					// on to deletion.
					var count = t?.Count() ?? 0;
                    Log.Write( $"User selected {count} tools" );
                    // This is stored before NextTask so that DeleteSelectedTools and
                    // FinalUserFeedback can read the chosen wrappers.
                    mSelectedTools = t;
					NextTask( count == 0 ? new ConditionInfo( ConditionCodes.NoToolsSelected, ConditionLocations.DeletePersonalTools_Select ) : null );
				} ).Launch();
			} );
		}
		//---------------------------------------
		private void DeleteSelectedTools( ) {
			new PleaseWaitVM( ( ) => {
				// The underlying PersonalTool of every selected wrapper is sent to the service in
				// one list.
				new PersonalToolGuiUpdater( mSelectedTools.Select( x => x.PersonalTool ).ToList() ).SendUpdateToService( mInfo );
				NextTask();
			}, GUIStrings.Deleting, mInfo, ConditionLocations.DeletePersonalTools_DeleteTools, null, false, ( ) => NextTask( new ConditionInfo( ConditionCodes.Cancelled, ConditionLocations.DeletePersonalTools_DeleteTools ) ) ).Launch();
		}
		//---------------------------------------
		private void FinalUserFeedback( ) {
			ThreadHelper.BackgroundTaskWithDisplayHandler( ConditionLocations.DeletePersonalTools_Success, mInfo, ( ) => {
				try {
					SessionSummaryFactory.CreatePersonalToolsDeletedSessionSumaryVM( mSelectedTools, mInfo, 15 ).Launch();
				} finally {
					// Placed in finally so the workflow still completes if building or launching
					// the summary screen throws.
					NextTask();
				}
			} );
		}
	}
}
