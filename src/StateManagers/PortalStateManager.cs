using System;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Windows.Media.Imaging;
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using static ToolControlDevice.Events;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Portal;
using ToolControlDevice.Hardware.PortalControlBoard;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlDevice.Login;
using ToolControlGUI;
using ToolControlGUI.Dashboard;
using ToolControlGUI.Shared;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Enums = ToolControlSystem.Enums;

namespace ToolControlDevice.StateManagers
{
	/// <summary>
	/// Drives the entry portal's state machine: door unlock, supervisor bypass, terminal session
	/// start with login and RFID scan, displays, pictures, diagnostics and shutdown. State
	/// transitions happen only through StateChangeRequest.
	/// </summary>
	public class PortalStateManager: AbstractDeviceStateManager
	{
		public DeviceStatusVM DeviceStatus { get; }
		public WidgetManagerVM WidgetManager { get; }

		/// <summary>
		/// The number of seconds an employee eligible for attendant bypass has to use
		/// the unlock front door button after scanning their badge.
		/// </summary>
		private const int UNLOCK_BYPASS_TIMER_SECONDS = 10;
		private const int LOCK_ENERGIZE_TIMER_SECONDS = 10;

		public PortalStateManager( IMediator mediator, WcfDeviceParameters deviceParameters )  
			: base( mediator, deviceParameters, true )
		{
			// Both timers are one-shot and take milliseconds: 10 s × 1000 = 10000 ms each.
			mLockEnergizedTimer = new ( OnLockEnergizedTimerExpired, LOCK_ENERGIZE_TIMER_SECONDS * 1000 );
			mBypassActiveTimer = new ( OnBypassActiveTimerExpired, UNLOCK_BYPASS_TIMER_SECONDS * 1000 );

			mPreviousPortalSwitchStates = new ()
			{
				FrontDoorSwitchIsOpen = false,
				LightBeamSwitchIsBroken = false
			};

			DeviceStatus = new DeviceStatusVM( mediator, commandCanExecuteDelegate: () => true, conditionLocation: Enums.ConditionLocations.Device );
			mCameraTriggerEvents = Enums.PortalImageTriggerEvents.FrontDoorOpened |
				Enums.PortalImageTriggerEvents.FrontDoorClosed |
				Enums.PortalImageTriggerEvents.RfidBurstScan |
				Enums.PortalImageTriggerEvents.LightBeamBroken;

			WidgetManager = new WidgetManagerVM( mediator );
			// Diagnostic entry is allowed only from settled states. Transitional states and
			// diagnostics itself refuse it, and a state missing from the switch throws.
			WidgetManager.IsSelected = true;	//	Dashboard is shown whenever the portal is active, so always mark it as selected
			mMediator.EventManager.GetEvent<HotLinkRequestEvent>().Subscribe( action: OnHotLinkRequestEvent, threadOption: ThreadOption.BackgroundThread, keepSubscriberReferenceAlive: true );
		}

		private void OnHotLinkRequestEvent( HotLinkNavigationInfo target )
		{
			if ( ( target.Type == Enums.HotLinkTargetTypes.DashboardWidget ) && ( WidgetManager != null ) )
			{
				WidgetManager.ExecuteHotLink( target );
				mMediator.CloseAllOverlays( Enums.OverlayFinishTypes.DashboardExit );
			}
		}

		protected override void Setup()
		{
			if ( mDbAvailable )
			{
				mLoginChecker = new LogInPermissionCheckerPortal( mMediator );
				ToolListManager = new ToolListDeviceVM( info: mMediator );
			}
		}

		/// <summary>
		/// Indicates if the control board supports terminal session sign-out via log in
		/// </summary>
		public override bool SupportsLogout { get; protected set; }

		/// <summary>
		/// The current status
		/// </summary>
		public override string CurrentStatus => $"{nameof( CurrentState )}: {CurrentState}";

		public override string LogOutMessage => string.Empty;

		protected override Enums.SoundFiles DeviceOpenNagSound => Enums.SoundFiles.ScanBadge;

		/// <summary>
		/// Portal level request to cancel shutdown, request it from the state manager.
		/// </summary>
		/// <returns>Result of the portal state manager request to cancel shutdown.</returns>
		protected override bool DeviceSpecificCancelShutdown()
		{
			return StateChangeRequest( PortalStates.CancellingShutdown );
		}

		protected override void DeviceSpecificDispose()
		{
			if ( mLockEnergizedTimer != null )
			{
				mLockEnergizedTimer.Dispose();
				mLockEnergizedTimer = null!;
			}

			if ( mBypassActiveTimer != null )
			{
				mBypassActiveTimer.Dispose();
				mBypassActiveTimer = null!;
			}

			mMediator.EventManager.GetEvent<LogInStartEvent>().Unsubscribe( OnStartTerminalSessionRequested );
			mMediator.EventManager.GetEvent<FrontDoorUnlockRequestEvent>().Unsubscribe( OnUnlockFrontDoorRequested );
			mMediator.EventManager.GetEvent<HotLinkRequestEvent>().Unsubscribe( OnHotLinkRequestEvent );

			if ( HardwareInterface is PortalHardware hardware )
			{
				if ( hardware?.HardwareLayer != null && hardware.HardwareLayer.SwitchReadInterface != null )
				{
					hardware.HardwareLayer.SwitchReadInterface.SwitchStatesReportedEvent -= OnSwitchStatesReported;
				}
			}

			WidgetManager?.Dispose();
		}

		/// <summary>
		/// Device specific shutdown mechanisms for the portal.
		/// </summary>
		protected override void DeviceSpecificShutdown()
		{
			lock ( mStateLock )
			{
				mShutdownRequested = true;
				if ( mCurrentState == PortalStates.Idle )
				{
					StateChangeRequest( PortalStates.Idle );
				}
			}
		}

		protected override void LogOutCommandExecute()
		{
		}

		/// <summary>
		/// Force a state change out of the initialization state.
		/// </summary>
		protected override void OnInitHardwareResultSpecific( ConditionInfo result )
		{
			if ( HardwareInterface is PortalHardware hardware && hardware?.HardwareLayer != null )
			{
				//	Subscribe to switch state change events and portal login events
				if ( hardware.HardwareLayer.SwitchReadInterface != null )
				{
					hardware.HardwareLayer.SwitchReadInterface.SwitchStatesReportedEvent += OnSwitchStatesReported;
				}

				mMediator.EventManager.GetEvent<LogInStartEvent>().Subscribe( OnStartTerminalSessionRequested, keepSubscriberReferenceAlive: true );
				mMediator.EventManager.GetEvent<FrontDoorUnlockRequestEvent>().Subscribe( OnUnlockFrontDoorRequested, keepSubscriberReferenceAlive: true );
			}
			StateChangeRequest( PortalStates.Idle );
		}

		/// <summary>
		/// Back end hardware initialization failures.
		/// </summary>
		/// <param name="initError">The failure.</param>
		/// <param name="isLogInAttempt">True for a log in initialization failure, false for diagnostics log out initialization failure.</param>
		/// <param name="resultCallback">Result notification callback.</param>
		/// <remarks>
		/// This handler is only employed if the more specific <see cref="InitErrorHandlerPortal.HandleHardwareInitError"/> doesn't generate a result.
		/// </remarks>
		public override void HandleInitializeError( ConditionInfo initError, bool isLogInAttempt, Action<Enums.ConditionCodes> resultCallback )
		{
			//	Deal with initialization errors in a portal specific way.
			if ( !InitErrorHandlerPortal.HandleHardwareInitError( (PortalHardware)HardwareInterface, isLogInAttempt, resultCallback ) )
			{
				base.HandleInitializeError( initError, isLogInAttempt, resultCallback );
			}
		}

		internal static bool SupportsDiagnosticEntry( PortalStates currentState )
		{
			switch ( currentState )
			{
				case PortalStates.Idle:
				case PortalStates.FrontDoorUnlocked:
				case PortalStates.TerminalSessionActive:
					return true;
				case PortalStates.Initializing:
				case PortalStates.Unlocking:
				case PortalStates.Exiting:
				case PortalStates.ShuttingDown:
				case PortalStates.CancellingShutdown:
				case PortalStates.Diagnostics:
					return false;
				default:
					throw new NotImplementedException( currentState.ToString() );
			}
		}

		internal static bool SupportsAdminUnlockBypass( PortalStates currentState )
		{
			switch ( currentState )
			{
				case PortalStates.Idle:
				case PortalStates.TerminalSessionActive:
					return true;
				case PortalStates.Initializing:
				case PortalStates.Unlocking:
				case PortalStates.FrontDoorUnlocked:
				case PortalStates.Exiting:
				case PortalStates.ShuttingDown:
				case PortalStates.CancellingShutdown:
				case PortalStates.Diagnostics:
					return false;
				default:
					throw new NotImplementedException( currentState.ToString() );
			}
		}

		internal static bool HasExpectedDoorOpens( PortalStates state )
		{
			switch ( state )
			{
				case PortalStates.Initializing:
				case PortalStates.Idle:				//  Many locations share a door, door spontaneously opening must be set up elsewhere
				case PortalStates.TerminalSessionActive:
				case PortalStates.ShuttingDown:
				case PortalStates.CancellingShutdown:
				case PortalStates.Diagnostics:
					return false;
				case PortalStates.Unlocking:
				case PortalStates.FrontDoorUnlocked:
				case PortalStates.Exiting:
					return true;
				default:
					throw new NotImplementedException( state.ToString() );
			}
		}

		#region state machine

		internal enum PortalStates
		{
			Initializing = 0,
			Idle,
			Unlocking,
			FrontDoorUnlocked,
			TerminalSessionActive,
			Exiting,
			ShuttingDown,
			CancellingShutdown,
			Diagnostics
		}

		private readonly object mStateLock = new object();						//  Current state is accessed by multiple threads, lock access to it
		private PortalStates mCurrentState = PortalStates.Initializing;			//  The current state of the state machine.
		private bool mShutdownRequested = false;								//  Has the station been asked to shutdown?
		private Enums.PortalImageTriggerEvents mCameraTriggerEvents;			//  Indicator for which events trigger camera saved pictures

		private PortalStates CurrentState
		{
			get
			{
				return mCurrentState;
			}
			set
			{
				Log.Write( $"Current State changed from {mCurrentState} to {value}" );
				mCurrentState = value;
			}
		}

		/// <summary>
		/// Handles every transition under mStateLock. Returns true only when the state was
		/// accepted. Sounds and display updates for refused requests are sent from inside the lock.
		/// </summary>
		private bool StateChangeRequest( PortalStates newState )
		{
			bool willChange = false;

			void TryToUnlock()
			{
				if ( HardwareInterface?.SupportsLogin ?? false )
				{
					//	If this unlock request came from someone who's eligible to bypass, log it
					if ( mBypassActiveTimer.Enabled )
					{
						// The bypass employee is read before OnBypassActiveTimerExpired below
						// clears it, so this log has to come first.
						mMediator.SaveEventLogToDatabase( AccessLogBuilder.UnlockWithAttendantBypass( mMediator.EventInfo, DateTime.UtcNow, mBypassEligibleEmployee!.Id ) );
					}

					CurrentState = PortalStates.Unlocking;
					willChange = true;
					// Stops the timer and clears the eligible employee so one bypass scan unlocks
					// only once. This also runs when the unlock is a plain idle unlock.
					OnBypassActiveTimerExpired();
					UnlockDoor();
				}
				else
				{
					Log.Write( $"Ignoring unlock request since hardware {( HardwareInterface == null ? "unavailable" : "does not support login" )}" );
					mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( sound: Enums.SoundFiles.WlanDown ) );
				}
			}

			void CheckForBypassSet()
			{
				if ( mLastScannedEmployee != null )
				{
					bool canBypass;
					using ( DbConnection dbCon = DalFactory.GetDbConnection( mMediator.DbConnectionString ) )
					{
						dbCon.Open();
						canBypass = new LocationTreeDb( dbCon ).PermissionCheck( mLastScannedEmployee.Id, mMediator.DeviceLocation!.Id, Enums.Permissions.FrontDoorUnlockBypass );
					}

					if ( canBypass )
					{
						Log.Write( $"Starting unlock bypass timer for {UNLOCK_BYPASS_TIMER_SECONDS} seconds" );
						mBypassEligibleEmployee = mLastScannedEmployee;
						mBypassActiveTimer?.Start();
						mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( sound: Enums.SoundFiles.ChiselForm ) );
					}
					else
					{
						OnBypassActiveTimerExpired();
					}
				}
			}

			lock ( mStateLock )
			{
				// Once ShuttingDown, every request is refused and there is no transition out, not
				// even CancellingShutdown.
				if ( CurrentState != PortalStates.ShuttingDown )
				{
					switch ( newState )
					{
						case PortalStates.Initializing:
						// CancellingShutdown and Initializing are never entered here, so
						// DeviceSpecificCancelShutdown always returns false.
						case PortalStates.CancellingShutdown:
							break;

						case PortalStates.Idle:
							// A pending shutdown is acted on at the next move to Idle, so shutdown
							// never cuts into an unlock or a session.
							if ( mShutdownRequested )
							{
								CurrentState = PortalStates.ShuttingDown;
								CompleteShutdown();
							}
							else
							{
								CurrentState = PortalStates.Idle;

								// With no switch report yet the beam counts as broken, so the door
								// shows CribBusy rather than Idle until the beam is known clear.
								// An Error message already on the display is kept.
								if ( !( mPreviousPortalSwitchStates?.LightBeamSwitchIsBroken ?? true ) )
								{
									UpdateFrontDoorDisplays( LcdMessageTypes.Idle );
								}
								else if ( mLastLcdMessageDisplayed != LcdMessageTypes.Error )
								{
									UpdateFrontDoorDisplays( LcdMessageTypes.CribBusy );
								}

								willChange = true;

								//	Post idle states never let the system forget that houskeeping is pending -
								//	use the last recorded state
								OnSoftwareUpdatePending( mSoftwareUpdatePending );
							}
							break;

						case PortalStates.Unlocking:
							//	Do we have a current attendant bypass eligible employee who just requested to unlock?
							if ( mBypassActiveTimer.Enabled && mBypassEligibleEmployee?.Id == mLastScannedEmployee!.Id && SupportsAdminUnlockBypass( mCurrentState ) )
							{
								TryToUnlock();
							}
							//	No attendant bypass - is the system currently idle?
							else if ( mCurrentState == PortalStates.Idle )
							{
								//	Yes, but are the light beams triggered?
								if ( mPreviousPortalSwitchStates?.LightBeamSwitchIsBroken ?? false )
								{
									//	Yes - do not let anyone make a door request or check out/in while they're triggered
									Log.Write( $"Ignoring unlock request since light beam switch is broken" );
									mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( sound: Enums.SoundFiles.CheckOutIssueDiscrepancy ) );

									// A blocked beam still lets a bypass-eligible employee arm the
									// timer, so a second unlock press inside the window can open
									// the door.
									CheckForBypassSet();
								}
								else
								{
									//	No, unlock the front door to allow this employee to check out or in
									TryToUnlock();
								}
							}
							else
							{
								//	No, door's not ready for a person to come plop something off / put it on
								Log.Write( $"Ignoring unlock request since current state is {mCurrentState}" );
								mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( sound: Enums.SoundFiles.WaitingForExchange ) );

								if ( SupportsAdminUnlockBypass( mCurrentState ) )
								{
									CheckForBypassSet();
								}
							}
							break;

						case PortalStates.FrontDoorUnlocked:
							if ( mCurrentState == PortalStates.Unlocking )
							{
								willChange = true;
								// Sets the field directly, so unlike the other transitions this
								// one writes no state change log line.
								mCurrentState = PortalStates.FrontDoorUnlocked;
								mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( sound: Enums.SoundFiles.ClickNClack ) );
								UpdateFrontDoorDisplays( LcdMessageTypes.AccessGranted );
							}
							break;

						case PortalStates.TerminalSessionActive:
							// The null-forgiving read relies on the constructor having set the
							// previous switch states; only the switch report handler replaces
							// them.
							if ( mPreviousPortalSwitchStates!.FrontDoorSwitchIsOpen )
							{
								Log.Write( "Front door is still open, not starting terminal session" );
								mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( Enums.SoundFiles.NoFile, GUIStrings.CloseDoor ) );
							}
							else if ( mCurrentState == PortalStates.Idle || mCurrentState == PortalStates.FrontDoorUnlocked )
							{
								willChange = true;
								CurrentState = PortalStates.TerminalSessionActive;
								UpdateFrontDoorDisplays( LcdMessageTypes.CribBusy );
							}
							break;

						case PortalStates.Exiting:
							if ( ( mCurrentState == PortalStates.TerminalSessionActive ) && ( HardwareInterface?.SupportsLogin ?? false ) )
							{
								CurrentState = PortalStates.Exiting;
								willChange = true;
								UnlockDoor();
							}
							break;

						case PortalStates.ShuttingDown:
							UpdateFrontDoorDisplays( LcdMessageTypes.CribBusy );
							break;

						case PortalStates.Diagnostics:
							if ( SupportsDiagnosticEntry( mCurrentState ) )
							{
								CurrentState = PortalStates.Diagnostics;
								mStartDiagnosticsCallback?.Invoke( Enums.ConditionCodes.Success );
								mStartDiagnosticsCallback = null;
								willChange = true;
							}
							else
							{
								//	Was unable to transition to diagnostics, invoke failure callback as well, and output a CC message about it.
								Log.Write( $"Current state of {mCurrentState} does not support transition to diagnostics" );
								willChange = false;
								mStartDiagnosticsCallback?.Invoke( Enums.ConditionCodes.CCDiagnosticsNotAllowed );
								mStartDiagnosticsCallback = null;
							}
							break;
					}
				}
				else
				{
					Log.Write( $"Requested state change to {newState} ignored because current state is shutting down" );
					if ( newState == PortalStates.Unlocking )
					{
						mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( sound: Enums.SoundFiles.StationShutting ) );
					}
				}
			}

			// Rejected requests are logged as important; callers such as
			// OnUnlockFrontDoorRequested check the result before keeping the employee.
			if ( !willChange )
			{
				Log.Write( Log.Type.Important, $"Rejected request to transition from {mCurrentState} to {newState}" );
			}
			return willChange;
		}

		#endregion state machine

		#region lock control

		private readonly object mGateLockObject = new object();
		private volatile bool mLogInGateComplete = false;
		private volatile bool mRfidScanGateComplete = false;
		private volatile bool mLogInCancelled = false;
		private RfidReadSet? mTagsRead = null;

		private void UnlockDoor()
		{
			if ( HardwareInterface is PortalHardware hardware && hardware.HardwareLayer.DoorControlInterface != null )
			{
				mLockEnergized = true;
				hardware.HardwareLayer.DoorControlInterface.SendCommandToDevice( new OpenDoorLockCommand( OnHardwareUnlockResult ) );
			}
		}

		/// <summary>
		/// Expects to be running on a device handler thread
		/// </summary>
		/// <param name="result"></param>
		private void OnHardwareUnlockResult( ConditionInfo result )
		{
			// The energize timer starts only after the hardware confirms the unlock. When it
			// expires, an unopened door drops back to Idle.
			if ( result.Condition == Enums.ConditionCodes.Success )
			{
				mLockEnergizedTimer.Start();
				StateChangeRequest( PortalStates.FrontDoorUnlocked );
				mMediator.SaveEventLogToDatabase( AccessLogBuilder.UnlockedStarted( mMediator.EventInfo, pendingEmployeeId: mPendingEmployee?.Id ) );
			}
			else
			{
				// Only an exit unlock shows an overlay, since during Exiting an employee is at the
				// terminal to read it.
				if ( mCurrentState == PortalStates.Exiting )
				{
					//	Let the current employee know the system had trouble
					new ErrorMessageOverlayVM( result, mMediator ).Launch();
				}
				Log.Write( $"Hardware failed to unlock, result {result}" );

				mLockEnergizedTimer.Stop();
				mLockEnergized = false;
				mPendingEmployee = null;
				UpdateFrontDoorDisplays( LcdMessageTypes.Error);
				// A failed unlock always returns to Idle, and the error stays on the LCD because
				// the Idle branch keeps an Error display while the beam reads broken.
				StateChangeRequest( PortalStates.Idle );
				mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish( new SoundInfo( sound: Enums.SoundFiles.WlanDown ) );
			}
		}

		/// <summary>
		/// Expects to be running on a device handler thread
		/// </summary>
		private void OnLockEnergizedTimerExpired()
		{
			Log.Write( "Lock solenoid energized timer expired." );
			mLockEnergized = false;
			mMediator.SaveEventLogToDatabase( AccessLogBuilder.UnlockedCompleted( mMediator.EventInfo, pendingEmployeeId: mPendingEmployee?.Id ) );
			mPendingEmployee = null;

			//	If nobody has opened the door yet, set the state back to idle.
			//	If somoene has opened the door, they are still accessing the cabinet, that is ended when the door closes.
			if ( mCurrentState == PortalStates.FrontDoorUnlocked || mCurrentState == PortalStates.Exiting )
			{
				StateChangeRequest( PortalStates.Idle );
			}
		}

		/// <summary>
		/// The portal keeps the current employee's id around so that it can include it in the unlock event, which will
		/// finish when the energize timer expires.
		/// </summary>
		private WcfEmployee? mPendingEmployee = null;

		#endregion lock control

		#region displays

		public enum LcdMessageTypes
		{
			Idle = 0,
			AccessGranted,
			CribBusy,
			Error
		}
		
		/// <summary>
		/// Shows the appropriate message on the LCD and Andon lights for the
		/// specified current state. This allows a better and more consistent
		/// method of keeping them in sync vs having each case manually do it.
		/// </summary>
		/// <param name="messageType">The message type.</param>
		private void UpdateFrontDoorDisplays( LcdMessageTypes messageType )
		{
			//	If hardware didn't initialize, change message type to error state.
			if ( HardwareInterface?.InitializeResult?.Condition != Enums.ConditionCodes.Success )
			{
				messageType = LcdMessageTypes.Error;
			}

			mLastLcdMessageDisplayed = messageType;
			UpdateLcdMessage( messageType );
			UpdateAndonDisplay( messageType );
		}

		/// <summary>
		/// Updates the 20x4 LCD display.
		/// </summary>
		/// <param name="messageType">The message type.</param>
		private void UpdateLcdMessage( LcdMessageTypes messageType )
		{
			if ( HardwareInterface is PortalHardware hardware && hardware.HardwareLayer.DoorControlInterface != null )
			{
				hardware.HardwareLayer.DoorControlInterface.SendCommandToDevice( new SetLcdTextCommand( CreateLcdMessage( messageType ) ) );
			}
		}

		/// <summary>
		/// Updates the andon display.
		/// </summary>
		/// <param name="messageType">The message type.</param>
		private void UpdateAndonDisplay( LcdMessageTypes messageType )
		{
			try
			{
				bool blink;
				bool red;
				switch ( messageType )
				{
					case LcdMessageTypes.Idle:
					case LcdMessageTypes.AccessGranted:
						blink = true;
						red = false;
						break;

					case LcdMessageTypes.CribBusy:
					case LcdMessageTypes.Error:
						blink = false;
						red = true;
						break;

					default:
						// The catch below turns a new, unmapped message type into a logged
						// exception rather than a crash.
						throw new NotImplementedException( messageType.ToString() );
				}

				if ( HardwareInterface is PortalHardware hardware && hardware.HardwareLayer.AndonInterface != null )
				{
					hardware.HardwareLayer.AndonInterface.SetAndonLightState( blink, red );
				}
			}
			catch ( Exception e )
			{
				Log.Write( Log.Type.Exception, "Failed to set Andon light state: " + e.Message );
			}
		}

		/// <summary>
		/// Creates the LCD message.
		/// </summary>
		/// <param name="messageType">Type of the message.</param>
		/// <returns>Message string.</returns>
		private string CreateLcdMessage( LcdMessageTypes messageType )
		{
			switch ( messageType )
			{
				case LcdMessageTypes.Idle:
					// Each line is padded to 20 characters, so the 20x4 LCD gets one 80-character
					// string. Lines longer than 20 characters are not cut and push the following
					// lines along.
					return $"{GUIStrings.Portal_LCD_Idle_Line1,-20}{GUIStrings.Portal_LCD_Idle_Line2,-20}{GUIStrings.Portal_LCD_Idle_Line3,-20}{GUIStrings.Portal_LCD_Idle_Line4,-20}";
				case LcdMessageTypes.AccessGranted:
					return $"{GUIStrings.Portal_LCD_OpenPrompt_Line1,-20}{GUIStrings.Portal_LCD_OpenPrompt_Line2,-20}{GUIStrings.Portal_LCD_OpenPrompt_Line3,-20}{GUIStrings.Portal_LCD_OpenPrompt_Line4,-20}";
				case LcdMessageTypes.CribBusy:
					return $"{GUIStrings.Portal_LCD_Busy_Line1,-20}{GUIStrings.Portal_LCD_Busy_Line2,-20}{GUIStrings.Portal_LCD_Busy_Line3,-20}{GUIStrings.Portal_LCD_Busy_Line4,-20}";
				case LcdMessageTypes.Error:
					return $"{GUIStrings.Portal_LCD_Error_Line1,-20}{GUIStrings.Portal_LCD_Error_Line2,-20}{GUIStrings.Portal_LCD_Error_Line3,-20}{GUIStrings.Portal_LCD_Error_Line4,-20}";
				default:
					throw new NotImplementedException( messageType.ToString() );
			}

		}

		#endregion displays

		#region security camera control

		private void TakePicture( Enums.PortalImageTriggerEvents triggerEvent )
		{
			ExceptionHelper.ExceptionDisplayHandler( Enums.ConditionLocations.TakePortalPicture, mMediator, () =>
			{
				if ( HardwareInterface is PortalHardware hardware && hardware.HardwareLayer.SecurityCameraInterface != null )
				{
					// Only registers a callback for the next image; the trigger event is captured
					// so the saved title and log entry name the right cause.
					hardware.HardwareLayer.SecurityCameraInterface.SetImageReadyCallback( x => OnImageReady( x, triggerEvent ) );
				}
			} );
		}

		private void OnImageReady( BitmapSource img, Enums.PortalImageTriggerEvents triggerEvent )
		{
			if ( img != null )
			{
				ThreadHelper.BackgroundTaskWithExceptionLoggingAsync( () =>
				{
					//	Actually save the image and log about it with a good reason for doing so
					string imageTitle = imageTitleTypeConverter.ConvertToString( context: null, culture: CultureInfo.CurrentUICulture, value: triggerEvent );
					// The same second-trimmed time names the saved image and goes into the log
					// entry, so the two can be matched.
					DateTime occurredAt = DateTimeTrimmer.TrimToSeconds( DateTime.UtcNow );
					PortalImageSaver.SaveImage( img, mMediator, occurredAt, imageQuality: 75, title: imageTitle );
					mMediator.SaveEventLogToDatabase( AccessLogBuilder.SecurityImageTaken( mMediator.EventInfo, occurredAt, triggerEvent, imageTitle! ) );
				} );
			}
			else
			{
				Log.Write( Log.Type.Important, "Null security camera image returned" );
			}
		}

		#endregion security camera control

		#region events

		/// <summary>
		/// Initial "Unlock Door" action subscribes here for the UIManager
		/// </summary>
		/// <param name="employee">The employee requesting unlock.</param>
		private void OnUnlockFrontDoorRequested( WcfEmployee employee )
		{
			//	NOTE: "last" scanned employee may not be ideal, in the portal's case the buttons are in the Device handler thread while barcode scans
			//		  happen on the wcf service thread.  Using timestamps to correlate barcode scans to RFID button presses would be better.  For now
			//		  while portal reliability is paramount, stick with this method.
			mLastScannedEmployee = employee;
			if ( StateChangeRequest( PortalStates.Unlocking ) )
			{
				mPendingEmployee = employee;
			}
		}

		/// <summary>
		/// If an employee who is authorized to do so scans themselves in and then selects Unlock within the timer period, just start the unlock process.
		/// </summary>
		/// <remarks>
		/// That's what attendant bypass is, enabling the unlock button to just start the unlock cycle for a short period of time.
		/// </remarks>
		private void OnBypassActiveTimerExpired()
		{
			if ( mBypassActiveTimer.Enabled )
			{
				Log.Write( "Stopping unlock bypass timer" );
			}
			mBypassActiveTimer.Stop();
			mBypassEligibleEmployee = null;
		}

		private void OnStartTerminalSessionRequested( WcfEmployee employee )
		{
			if ( StateChangeRequest( PortalStates.TerminalSessionActive ) )
			{
				var hardware = HardwareInterface as PortalHardware;
				// The scanner check comes before any login starts. With no scanner, both gates
				// report cancelled and the session overlay never opens.
				var isScannerAvailable = hardware!.HardwareLayer?.TagReaderInterface != null;
				int milliSecsToScan = 0;
				if ( !isScannerAvailable )
				{
					//	Device doesn't have a scanner, we're done here.  Indicate a failed rfid scan as well as a cancelled login
					CheckGateEvent( isLogInGate: false, isLogInCancelled: true );
					CheckGateEvent( isLogInGate: true, isLogInCancelled: true );
					StateChangeRequest( PortalStates.Idle );
				}
				else
				{
					//	Show a helpful overlay message while scanning 
					milliSecsToScan = hardware.HardwareLayer!.TagReaderInterface!.MilliSecsToScan;
					new ProgressBarOverlayVM( GUIStrings.Scanning, null, mMediator, milliSecsToScan ).Launch();

					//	Kickoff the login sequence in parallel with RFID scanning
					new LogInStateManagerDb( mMediator, HardwareInterface ).StartLogIn( employee, OnLogInCompleted );
					mPendingEmployee = employee;

					//	Perform an RFID scan for better tool visibility during the session
					RfidReadSet? rfidScan;
					try
					{
						rfidScan = hardware.HardwareLayer.TagReaderInterface!.ReadTags( milliSecsToScan );
					}
					catch ( Exception ex )
					{
						Log.Write( Log.Type.Exception, "Failed to read tags: " + ex.Message );
						rfidScan = null;
						new ErrorMessageOverlayVM( new ConditionInfo( Enums.ConditionCodes.RFIDScanFailed, Enums.ConditionLocations.StartPortalCheckOut ), mMediator ).Launch();
					}
					// A failed or thrown scan counts as cancelled, so no session opens even if
					// login succeeds.
					CheckGateEvent( isLogInGate: false, isLogInCancelled: rfidScan == null, tagsRead: rfidScan );
				}
			}
			else
			{
				Log.Write( $"Ignoring log in request for {employee.DisplayName}, current state: {mCurrentState}" );
			}
		}

		/// <summary>
		/// Results from the login sequence
		/// </summary>
		/// <param name="logInData"></param>
		private void OnLogInCompleted( LogInCompleteData logInData )
		{
			//	NOTE: "New PendingTransactions" result code means we've just started a new last one for this user
			if ( !mLogInCancelled && ( logInData.Result == Enums.ConditionCodes.Success || logInData.Result == Enums.ConditionCodes.NewPendingTransactions ) )
			{
				StartSession( logInData );
				CheckGateEvent( isLogInGate: true );
			}
			else
			{
				//	Things are not going well, cancel this thing before some poor tech gets stuck.
				CheckGateEvent( isLogInGate: true, isLogInCancelled: true );
				// A failed or cancelled login returns the state to Idle. A failed scan alone
				// leaves it at TerminalSessionActive.
				StateChangeRequest( PortalStates.Idle );
			}
		}

		/// <summary>
		/// Ensures that we have both log in and RFID scans done for a complete portal session start.
		/// Once true, doesn't pop the session overlay if the scan was cancelled.
		/// </summary>
		private void CheckGateEvent( bool isLogInGate, bool isLogInCancelled = false, RfidReadSet? tagsRead = null )
		{
			//	Protect the flags one tid at a time
			lock ( mGateLockObject )
			{
				mLogInCancelled |= isLogInCancelled;

				if ( isLogInGate )
				{
					mLogInGateComplete = true;
				}
				else
				{
					// The burst scan picture is taken when the RFID gate reports, whether or not
					// the scan worked.
					if ( mCameraTriggerEvents.HasFlag( Enums.PortalImageTriggerEvents.RfidBurstScan ))
					{
						TakePicture( Enums.PortalImageTriggerEvents.RfidBurstScan );
					}

					mRfidScanGateComplete = true;
					mTagsRead = tagsRead;
				}

				if ( mLogInGateComplete && mRfidScanGateComplete )
				{
					mLogInGateComplete = false;
					mRfidScanGateComplete = false;

					if ( mLogInCancelled )
					{
						//	No session manager to pop after login
						mLogInCancelled = false;
						Log.Write( "Login to start session was cancelled" );
						return;
					}

					//	Pull widgets out from the user's view while in a terminal session
					WidgetManager.IsSelected = false;
					// The session only receives the picture callback when burst scan pictures are
					// turned on.
					var imageCallback = mCameraTriggerEvents.HasFlag( Enums.PortalImageTriggerEvents.RfidBurstScan ) ? TakePicture : (Action<Enums.PortalImageTriggerEvents>?)null;

					// The session overlay is launched on a background task so the lock is not held
					// while it runs.
					ThreadHelper.BackgroundTaskWithDisplayHandler( Enums.ConditionLocations.PortalSessionBackground, 
						mMediator, 
						() => new ToolControlDevice.Hardware.Portal.UserControls.PortalSessionManagerVM( mMediator, 
						mMediator.HardwareLayer.HardwareInterface, 
						mTagsRead, 
						OnSessionCompleted, 
						imageCallback ).Launch() );
				}
				else
				{
					Log.Write( $"Waiting to login, gate complete status: Login {mLogInGateComplete}, Rfidscan: {mRfidScanGateComplete}" );
				}
			}
		}

		/// <summary>
		/// Log in and RFID scans are added to the session before it starts.  The session manager pops after that's done.
		/// </summary>
		private void OnSessionCompleted( bool unlockFrontDoor )
		{
			// Widgets are selected again and the tags cleared before the state change, so the next
			// session starts from empty tags.
			CompleteSession( DateTime.UtcNow, true );
			WidgetManager.IsSelected = true;
			mTagsRead = null;

			if ( unlockFrontDoor )
			{
				StateChangeRequest( PortalStates.Exiting );
			}
			else
			{
				StateChangeRequest( PortalStates.Idle );
			}
		}

		/// <summary>
		/// User identified themselves and the RFID rubber stamped them to go wherever they want.  Eh...
		/// </summary>
		private void OnFrontDoorOpened()
		{
			// Door changes during diagnostics are neither photographed nor logged.
			if ( mCurrentState != PortalStates.Diagnostics )
			{
				if ( mCameraTriggerEvents.HasFlag( Enums.PortalImageTriggerEvents.FrontDoorOpened ) )
				{
					TakePicture( Enums.PortalImageTriggerEvents.FrontDoorOpened );
				}

				//	only log door opens to the database that we're expecting to have
				if ( HasExpectedDoorOpens( mCurrentState ) )
				{
					mMediator.SaveEventLogToDatabase( AccessLogBuilder.DoorStarted( mMediator.EventInfo, pendingEmployeeId: mPendingEmployee?.Id ) );
				}

				//	Probably not a big deal to have a logged door open on an unexpected door open
				//	Code path here taken when door opens spontaneously at a non-normal crib state (diagnostics, startup)
				else
				{
					mMediator.SaveEventLogToDatabase( AccessLogBuilder.UnlockedStartedSpontaneous( mMediator.EventInfo ) );
				}
			}
		}

		/// <summary>
		/// User has opened and then closed the door, but may not be done using the cabinet.  That's a choice left to the user to
		/// do via the UI control to complete the transaction.
		/// </summary>
		private void OnFrontDoorClosed()
		{
			if ( mCurrentState != PortalStates.Diagnostics )
			{
				if ( mCameraTriggerEvents.HasFlag( Enums.PortalImageTriggerEvents.FrontDoorClosed ) )
				{
					TakePicture( Enums.PortalImageTriggerEvents.FrontDoorClosed );
				}

				//	With databasing arbitrary crib usage, every door close is now part of the database record
				mMediator.SaveEventLogToDatabase( AccessLogBuilder.DoorCompleted( mMediator.EventInfo, pendingEmployeeId: mPendingEmployee?.Id ) );
			}
		}

		/// <summary>
		/// Portal has a light bar which may or may not block, just update LCD and log about it.
		/// </summary>
		private void OnLightBeamBlocked()
		{
			// Only Idle is swapped for CribBusy, so AccessGranted or Error messages stay up while
			// the beam is blocked.
			if ( mLastLcdMessageDisplayed == LcdMessageTypes.Idle )
			{
				UpdateFrontDoorDisplays( LcdMessageTypes.CribBusy );
			}

			//	Only take a picture of a blocked light beam when no employee is logged in
			if ( mCameraTriggerEvents.HasFlag( Enums.PortalImageTriggerEvents.LightBeamBroken ) && !mMediator.IsEmployeeLoggedIn )
			{
				TakePicture( Enums.PortalImageTriggerEvents.LightBeamBroken );
			}
		}

		/// <summary>
		/// Light beam no longer blocked, things can be unlocked now.
		/// </summary>
		private void OnLightBeamUnblocked()
		{
			// A clear beam restores the Idle message only in Idle. In other states the display is
			// left until the next transition.
			if ( CurrentState == PortalStates.Idle )
			{
				UpdateFrontDoorDisplays( LcdMessageTypes.Idle );
			}
		}

		private void OnSwitchStatesReported( PortalSwitchStates switchStates )
		{
			// Compares each switch against the previous report and acts only on changes. The
			// constructor's all-closed, all-clear starting values mean a door already open at
			// start raises an opened event.
			if ( mPreviousPortalSwitchStates != null )
			{
				if ( switchStates.FrontDoorSwitchIsOpen != mPreviousPortalSwitchStates.FrontDoorSwitchIsOpen )
				{
					if ( switchStates.FrontDoorSwitchIsOpen )
					{
						Log.Write( "Front door OPENED" );
						OnFrontDoorOpened();
					}
					else
					{
						Log.Write( "Front door CLOSED" );
						OnFrontDoorClosed();
					}
				}

				if ( switchStates.LightBeamSwitchIsBroken != mPreviousPortalSwitchStates.LightBeamSwitchIsBroken )
				{
					if ( switchStates.LightBeamSwitchIsBroken )
					{
						Log.Write( "Light beam BLOCKED" );
						OnLightBeamBlocked();
					}
					else
					{
						Log.Write( "Light beam CLEAR" );
						OnLightBeamUnblocked();
					}
				}
			}
			// Stored after the handlers run, so they still see the old values in
			// mPreviousPortalSwitchStates while handling a change.
			mPreviousPortalSwitchStates = switchStates;
		}

		#endregion events

		#region shutdown

		private void CompleteShutdown()
		{
			Log.Write( "Ready for shutdown" );
			if ( HardwareInterface != null )
			{
				HardwareInterface.Shutdown( mRemovePowerAtShutdown, mEmergencyShutdown, OnHardwareInterfaceShutdownResult );
			}
			else
			{
				Log.Write( Log.Type.Important, "No hardware interface available to shutdown, returning" );
				mShutdownCallback?.Invoke( obj: false );
				mShutdownCallback = null;
			}
		}

		private void OnHardwareInterfaceShutdownResult( CommandResults result )
		{
			// Cleared after use so the shutdown result is reported only once.
			mShutdownCallback?.Invoke( result == CommandResults.Success );
			mShutdownCallback = null;
		}

		#endregion shutdown

		#region diagnostics

		public override void StartSpecialDiagnosticsMode( Action<Enums.ConditionCodes> callback )
		{
			//	Keep track of the callback just in case we fail to go into diagnostics mode
			mStartDiagnosticsCallback = callback;
			StateChangeRequest( PortalStates.Diagnostics );
		}

		public override void EndSpecialDiagnosticsMode()
		{
			lock ( mStateLock )
			{
				// Cleared under the state lock so a diagnostics request in progress cannot call a
				// callback that has already been abandoned.
				mStartDiagnosticsCallback = null;
			}

			//	Clean up after diagnostics been run, not cracking eggs with a hardware wrench
			if ( mCurrentState == PortalStates.Diagnostics )
			{
				StateChangeRequest( PortalStates.Idle );
			}
		}

		#endregion diagnostics

		/// <summary>
		/// Used to help display login/logout progress messages correctly.
		/// </summary>
		/// <remarks>
		/// Intended to only be called only via the start device handler wcf login/logout call.
		/// </remarks>
		protected override void ResetStateMachineToInitialize()
		{
			//	State machine to initialize
			CurrentState = PortalStates.Initializing;
		}

		#region fields

		private PortalSwitchStates? mPreviousPortalSwitchStates;
		private bool mLockEnergized = false;								//  Is the power to close the lock still applied?
		private OneShotTimer mLockEnergizedTimer = null!;					//  Lock solenoid close energization timer
		private LcdMessageTypes mLastLcdMessageDisplayed;					//	Reapply the lcd display when part of hardware is restarted
		private WcfEmployee? mLastScannedEmployee;							//  The last barcode scanned, for portal this tells us who clicked on "unlock door"
		private WcfEmployee? mBypassEligibleEmployee;						//	The employee who recently was eligible to bypass, they may use the unlock front door button to do it
		private OneShotTimer mBypassActiveTimer = null!;					//	How long do we wait for the employee who scanned their bypass permission to use the unlock front door button?
		/// <summary>
		/// Turns the trigger event into the title for saved images, using the current UI culture.
		/// </summary>
		private System.ComponentModel.TypeConverter imageTitleTypeConverter = TypeDescriptor.GetConverter( typeof( Enums.PortalImageTriggerEvents ) );
		private Action<Enums.ConditionCodes>? mStartDiagnosticsCallback;	//	Callback to start portal in diagnostics mode
		#endregion fields
	}
}
