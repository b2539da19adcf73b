/*
 * Holds the device-wide session and configuration state for a tool control station and drives its
 * startup, heartbeat, session and shutdown flow. The constructors copy the config, parameters and
 * language from initialization results, or from defaults in test mode. The production constructor
 * also subscribes to employee-update, shutdown-request, Windows session-ending and network-change
 * events, and Dispose removes those subscriptions. Initialize either starts new-device setup, or
 * clears the join export folder, records startup, checks the previous shutdown, builds the
 * hardware layer and lets the subclass finish. StartSession and EndSession record access logs and
 * swap the session employee, and shutdown requests go to one handler at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Presentation.Events;
using Microsoft.Win32;

using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using static ToolControlDevice.Events;
using ToolControlDevice.Login;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Employees;
using ToolControlGUI.History;
using ToolControlGUI.Locations;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

using PowerVM = ToolControlOperations.EventLog.Events.Device.PowerLogBuilder;

namespace ToolControlDevice
{
   /// <summary>
   /// Abstract base for a device. Subclasses supply the new-device setup manager, the shutdown
   /// handler, the device location and event info, and any further initialization, which
   /// InitializeInner calls in a fixed order.
   /// </summary>
   public abstract class AbstractDeviceInfo: AbstractDisplayManagerInfo, IMediator, IDeviceInfo
   {
      public EmployeeIdCardVM SessionEmployeeIdCardVM { get; protected set; }
      public WorkLocationIdCardVM LocationIdCardVM { get; protected set; }
      public WcfDeviceParameters DeviceParameters { get; protected set; }
      public WcfConfig DeviceConfig { get; protected set; }
      public DeviceConfigOverrideFileSettings ConfigOverrides { get; protected set; }
      /// <summary>
      /// Falls back to no audio alerts when no config has been set.
      /// </summary>
      protected override AudioAlertLevel SoundManagerNagLevel => DeviceConfig?.AudioAlertLevel ?? AudioAlertLevel.None;
      /// <summary>
      /// While nobody is logged in, this holds the locked-user default array. SetLoggedInEmployee
      /// replaces it with the employee's permissions and SetLoggedOutEmployee restores the default.
      /// </summary>
      public IReadOnlyList<bool> CurrentEmployeePermissionsAtDevice { get; private set; }

      public WcfDevice Device { get; protected set; }

      /// <summary>
      /// Uses the device serial number once a device is known, otherwise the base identifier.
      /// </summary>
      public override string SystemIdentifier => Device?.SerialNumber ?? base.SystemIdentifier;
      public WcfEmployee SessionEmployee 
      { 
         get => mSessionEmployee;
         protected set
         { 
            // Only a change is logged, pushed to the ID card view model and announced, so
            // assigning the current employee again does nothing.
            if (value != mSessionEmployee)
            {
               Log.Write($"Session Employee changing from {mSessionEmployee?.Id}/{mSessionEmployee?.DisplayName} to {value?.Id}/{value?.DisplayName}");
               mSessionEmployee = value;
               SessionEmployeeIdCardVM?.ChangeSelection(value);
               OnPropertyChanged(nameof(SessionEmployee));
            }
         }
      }

      public WcfEmployee ContactEmployee
      {
         get => mContactEmployee;
         protected set
         {
            // Unlike the other setters, this raises the change notification even when nothing is
            // compared, so the reload in OnEmployeeUpdatedEvent always notifies listeners.
            mContactEmployee = value;
            OnPropertyChanged(nameof(ContactEmployee));
         }
      }

      public WcfLocation DeviceLocation
      {
         get => mDeviceLocation;
         set
         {
            if (value != mDeviceLocation)
            {
               mDeviceLocation = value;
               OnPropertyChanged(nameof(DeviceLocation));
            }
         }
      }

      /// <summary>
      /// Null until the non-setup branch of InitializeInner creates it, so readers such as
      /// AreThereUnsavedChanges and ToolListManager null-check it.
      /// </summary>
      public IStateManager HardwareLayer { get; protected set; }
      public WcfLocation WorkLocation
      {
         get => mWorkLocation;
         private set
         {
            if (mWorkLocation != value)
            {
               mWorkLocation = value;
               OnPropertyChanged(nameof(WorkLocation));
            }
         }
      }

      public WcfLocationGeneric LocationGeneric
      {
         get => mLocationGeneric;
         private set
         {
            if (mLocationGeneric != value)
            {
               mLocationGeneric = value;
               OnPropertyChanged(nameof(LocationGeneric));
            }
         }
      }

      public ILogInScanManager ScanManager => mLogInScanManager;

      /// <summary>
      /// True only when a connection string was supplied; every database write in this class is
      /// skipped when it is false.
      /// </summary>
      public bool SupportsDbAccess { get; }
      public LocationIdCardVM DeviceLocationIdCard { get; }

      /// <summary>
      /// Default permissions for the locked state, assigned by reference to
      /// CurrentEmployeePermissionsAtDevice whenever nobody is logged in.
      /// </summary>
      protected bool[] mLockedUserPermissions = ProfileDb.GetDefaultPermissionsArray();

      private RepeatingTimer mPeriodicTimer;
      /// <summary>
      /// Also used by CheckForProperShutdown as the interval added to the last recorded heartbeat.
      /// </summary>
      private const int PERIODIC_TIMER_REFRESH_MSECS = 60_000; // one minute

      /// <summary>
      /// Starts as the locked placeholder employee rather than null.
      /// </summary>
      private WcfEmployee mSessionEmployee = EmployeeDefaults.EmployeeLocked;
      private WcfEmployee mContactEmployee;
      private WcfLocation mDeviceLocation;
      private WcfLocation mWorkLocation;
      private WcfLocationGeneric mLocationGeneric;
      private LogInScanManager mLogInScanManager;

      /// <summary>
      /// Set only by the production constructor. InitializeInner rethrows it after the scan manager
      /// is created, so startup fails through the error callback in Initialize.
      /// </summary>
      private readonly ToolControlException mInitializationError = null;
      /// <summary>
      /// Non-null while a shutdown is in progress; OnShutdownRequest uses it to choose between
      /// starting a shutdown and cancelling the current one.
      /// </summary>
      private AbstractShutdownHandler mCurrentShutdownHandler = null;

      protected abstract AbstractNewDeviceSetup GetNewDeviceSetupManager();
      protected abstract void InitializeSubClass();

      protected abstract AbstractShutdownHandler GetShutdownHandler(ShutdownRequestInfo shutdownRequest);

      protected abstract void InitializeDeviceLocationAndEventInfo();

      /// <summary>
      /// Subscribes handlers on background threads. SystemEvents and NetworkChange are static
      /// events, so Dispose must run to detach them; otherwise they keep this instance referenced.
      /// </summary>
      protected AbstractDeviceInfo(InitializeResults initResults) : base(initResults.GuiType, initResults.DbConnectionString, initResults.ProgramMutex)
      {
         mInitializationError = initResults.InitializationError;
         SupportsDbAccess = DbConnectionString != null;

         DeviceConfig = initResults.Config;
         ConfigOverrides = initResults.ConfigOverrides;
         DeviceParameters = initResults.Parameters;
         SelectedLanguage = DeviceConfig.Language;
         // The config language is kept as the default that SetSelectedLanguage falls back to when
         // given null.
         mDefaultLanguage = DeviceConfig.Language;
         
         DeviceLocationIdCard = new LocationIdCardVM(this);

         CurrentEmployeePermissionsAtDevice = mLockedUserPermissions;

         EventManager.GetEvent<EmployeeUpdateEvent>().Subscribe(OnEmployeeUpdatedEvent, ThreadOption.BackgroundThread);
         EventManager.GetEvent<ShutdownRequestEvent>().Subscribe(OnShutdownRequest, ThreadOption.BackgroundThread);
         SystemEvents.SessionEnding += OnWindowsSessionEnding;
         NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
      }

      /// <summary>
      /// Test constructor: it uses the supplied or default config and parameters, forces the given
      /// hardware type, and registers no event handlers.
      /// </summary>
      protected AbstractDeviceInfo(GuiTypes guiType, DeviceHardwareTypes hardwareType, DbConnectionStringBuilder dbConnectionString,
         WcfConfig testConfig = null, WcfDeviceParameters testDeviceParams = null) : base(guiType, dbConnectionString, null, true) // true = isPrimaryTestInstance)
      {
         SupportsDbAccess = DbConnectionString != null;

         DeviceConfig = testConfig ?? AbstractDeviceInitializer.GetDefaultDeviceConfig();
         ConfigOverrides = new DeviceConfigOverrideFileSettings();
         
         DeviceParameters = testDeviceParams ?? AbstractDeviceInitializer.GetDefaultDeviceParameters();
         DeviceParameters.HardwareConfig = hardwareType;

         SelectedLanguage = DeviceConfig.Language;
         mDefaultLanguage = DeviceConfig.Language;

         CurrentEmployeePermissionsAtDevice = mLockedUserPermissions;
      }

      public void Initialize()
      {
         // InitializeInner runs with an error callback that shows an error overlay. Dismissing
         // that overlay requests a LogShutdownAndCloud shutdown.
         ExceptionHelper.ExceptionHandlerErrorCallback(ConditionLocations.AbstractDeviceInfoInitialize, 
            (error) => new ErrorMessageOverlayVM(error, this, () => OnShutdownRequest(new ShutdownRequestInfo(ShutdownTypes.LogShutdownAndCloud, "Initialization error"))).Launch(), 
            InitializeInner);
      }

      
      private void InitializeInner()
      {
         // A null mutex means the single-instance mutex was not acquired. The user is told, and
         // this instance then disposes and exits without any further setup.
         if (ProgramMutex == null)
         {
            new MessageOverlayVM(GUIStrings.InstanceAlreadyRunning, this, () => 
            {
               Common.Log.Write("Failed to acquire mutex, shutting down");
               Dispose();
               ThreadHelper.ShutdownApplication();
            }).Launch();
            return;
         }
         
         // Created before the stored initialization error is rethrown, so a scan manager exists
         // even when startup fails.
         mLogInScanManager = new LogInScanManager(this, DeviceParameters);

         if (mInitializationError != null)
            throw mInitializationError;

         var setupMgr = GetNewDeviceSetupManager();
         // New-device setup replaces the normal path entirely; in that case the hardware layer and
         // subclass initialization are not run here.
         if (setupMgr.RequiresSetup())
         {
            Log.Write(Log.Type.IMPORTANT,"New Device setup required.");
            setupMgr.StartSetupProcess();
         }
         else
         {
            ClearServiceJoinExportDirectory();

            // Runs before the hardware layer exists, so the previous-shutdown check and the
            // startup event are recorded before any hardware initialization.
            PostSerialNumberValidateInitLoad();

            var hwMgr = DeviceStateManagerFactory.GetHardwareLayer(this, DeviceParameters);
            HardwareLayer = hwMgr; // must set prior to FireOnPropertyChanged() which will invoke all listeners that may reference the hardwareLayer property
            OnPropertyChanged(nameof(HardwareLayer));
            
            // Runs after HardwareLayer is set and announced, so subclass code can use it.
            InitializeSubClass();

            // A join that stored its credentials before a restart (software update, leaving the
            // old service) resumes now; a joined device starts anew with what the join stored.
            if (DeviceParameters.ResumeJoinServiceCredentialType.HasValue)
            {
               Log.Write(Log.Type.IMPORTANT, "Resuming the service join stored before the restart");
               // Reads Device.SerialNumber, so Device must have been set by the preceding steps.
               // If the join succeeds, the callback publishes a window reinitialize request.
               new OverlayControls.JoinServiceOverlayVM(this, Device.SerialNumber, new ServiceInterface.JoinServiceInfo(DeviceParameters),
                  joined => { if ((bool)joined) EventManager.GetEvent<WindowReinitializeRequestEvent>().Publish(new object()); }, true).Launch();
            }
         }
      }

      private void ClearServiceJoinExportDirectory()
      {
         // Deletes every file under the service-join download directory, including files in
         // subfolders; the subfolders themselves are kept.
         var directory = new ToolControlOperations.FileTransfer.FileTypesLocator(FileTypes.SvcJoinDownloadToHost).Directory;
         if (Directory.Exists(directory))
         {
            var files = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
               try
               {
                  Log.Write(Log.Type.IMPORTANT, $"Removing file {file}");
                  File.Delete(file);
               }
               catch (Exception ex)
               {
                  // The first file that cannot be deleted ends the loop, and the exception
                  // propagates out of InitializeInner.
                  Log.Write(Log.Type.ERROR, $"Failed during ServiceJoin cleanup of file {file}: {ex}");
                  // intentionally crash this instance
                  throw new ToolControlException(new ConditionInfo(ConditionCodes.DirectoryException, ConditionLocations.AbstractDeviceInfoClearServiceJoinExportDirectory, file.ToString()));
               }
            }
         }
      }

      /// <summary>
      /// Heartbeat: stores "not properly shut down" together with the current time and the
      /// logged-in employee. If the program stops without Dispose, the next start therefore sees
      /// ProperShutdown false and a recent HeartbeatTime. Failures are only logged, so the timer
      /// keeps running.
      /// </summary>
      private void OnUpdateHeartbeatTimerElapsed()
      {
         try
         {
            if (SupportsDbAccess)
               using (var conn = DalFactory.GetDbConnection(DbConnectionString))
               {
                  conn.Open();

                  // Only Dispose writes this flag back to true, so any stop between heartbeats
                  // without Dispose is reported as improper at the next start.
                  DeviceParameters.ProperShutdown = false;
                  DeviceParameters.LoggedInEmployeeId = base.CurrentEmployee?.Id;
                  DeviceParameters.HeartbeatTime = DateTime.UtcNow;

                  var parDb = new ToolControlDatabase.Update.DeviceParametersDb(conn);
                  parDb.UpdateSingleParameter(ParameterNamesDevice.ShutdownAndLatestStatus, null, DeviceParameters.HeartbeatTime, DeviceParameters.LoggedInEmployeeId, null, DeviceParameters.ProperShutdown);
               }
         }
         catch (Exception ex)
         {
            Log.Write(ex);
         }
      }

      /// <summary>
      /// Detaches events and stops the scan manager and heartbeat timer before the final database
      /// write. As a result, no new heartbeat is scheduled after the proper-shutdown flag is
      /// stored.
      /// </summary>
      public override void Dispose()
      {
         EventManager.GetEvent<EmployeeUpdateEvent>().Unsubscribe(OnEmployeeUpdatedEvent);
         EventManager.GetEvent<ShutdownRequestEvent>().Unsubscribe(OnShutdownRequest);
         SystemEvents.SessionEnding -= OnWindowsSessionEnding;
         NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

         if (mLogInScanManager != null)
         {
            mLogInScanManager.Dispose();
            mLogInScanManager = null;
         }

         if (mPeriodicTimer != null)
         {
            mPeriodicTimer.Stop();
            mPeriodicTimer.Dispose();
            mPeriodicTimer = null;
         }

         if (SupportsDbAccess)
         {
            try
            {
               using (var conn = DalFactory.GetDbConnection(DbConnectionString))
               {
                  conn.Open();                  

                  var parDb = new ToolControlDatabase.Update.DeviceParametersDb(conn);
                  // Records a proper shutdown with the current time and no logged-in employee.
                  parDb.UpdateSingleParameter(ParameterNamesDevice.ShutdownAndLatestStatus, null, DateTime.UtcNow, null, null, true);
               }
            }
            catch (Exception ex)
            {
               Log.Write(ex);
            }
         }

         mCurrentShutdownHandler = null;
         
         base.Dispose();
      }

      /// <summary>
      /// With no handler active, LogShutdown and BatteryCanceled requests are ignored, and a
      /// software-update request is suppressed while a debugger is attached. Any other request
      /// creates and starts a handler. With a handler active, the new request asks it to cancel; on
      /// success the handler is cleared and the method recurses exactly once, now taking the start
      /// branch.
      /// </summary>
      protected void OnShutdownRequest(ShutdownRequestInfo requestInfo)
      {
         if(mCurrentShutdownHandler == null)
         {
            if (requestInfo.ShutdownMode == ShutdownTypes.LogShutdown || requestInfo.ShutdownMode == ShutdownTypes.BatteryCanceled) return;

            if (requestInfo.ShutdownMode == ShutdownTypes.SoftwareUpdate && Debugger.IsAttached)
            {
               new MessageOverlayVM("Software update shutdown suppressed due to debugging session", this).Launch();
               return;
            }

            mCurrentShutdownHandler = GetShutdownHandler(requestInfo);
            mCurrentShutdownHandler.Shutdown();
         }
         else
         {
            if (mCurrentShutdownHandler.CancelShutdown(requestInfo))
            {
               mCurrentShutdownHandler = null;
               Log.Write("In process shutdown successfully cancelled");
               OnShutdownRequest(requestInfo); // invoke starting shutdown process anew
            }
            else
            {
               Log.Write("In process shutdown could NOT be cancelled");
            }
         }
      }

      private void OnWindowsSessionEnding(object sender, SessionEndingEventArgs e)
      {
         Log.Write($"Received windows session ending message, reason = {e.Reason}");
         // Asks Windows to cancel the session end and routes it through the normal shutdown
         // request path instead.
         e.Cancel = true;
         OnShutdownRequest(new ShutdownRequestInfo(ShutdownTypes.WindowsSessionChange, "Windows session ending"));
      }

      private void OnEmployeeUpdatedEvent(int employeeId)
      {
         // Only the current contact employee is reloaded; updates for other IDs, or any update
         // when there is no database, are ignored.
         if (employeeId == ContactEmployee?.Id && SupportsDbAccess)
         {
            using (var conn = DalFactory.GetDbConnection(DbConnectionString))
            {
               conn.Open();
               ContactEmployee = new EmployeeDb(conn,false).GetById(employeeId);
            }
         }
      }

      protected override void AddLogRolloverDetails(StringBuilder logInfo)
      {
         base.AddLogRolloverDetails(logInfo);
         logInfo.AppendLine(DeviceParameters?.LogInfo());
         logInfo.AppendLine("effective config: " + DeviceConfig?.LogInfo());
         logInfo.AppendLine("config overrides: " + ConfigOverrides?.LogInfo());
         logInfo.AppendLine($"SessionEmployee: {SessionEmployee?.Id.ToString() ?? "(null)"}  {SessionEmployee?.DisplayName}");
         logInfo.AppendLine("Hardware status: " + HardwareLayer?.CurrentStatus);
         logInfo.AppendLine("Network status: " + NetworkHelper.GetIpConfigOutput());
         logInfo.AppendLine("Wireless status: " + NetworkHelper.GetWirelessConfigOutput());
      }

      // needs to be in a different method that happens after InitializeComponent so that reference to this is valid, 
      // otherwise can't subscribe when needed to PublicErrorEvent used in exception handling
      public void PostSerialNumberValidateInitLoad()
      {
         ErrorHandlerFactory.Invoke(() =>
         {
            InitializeDeviceLocationAndEventInfo();

            CheckForProperShutdown();

            // The startup event is saved after the shutdown check, so the improper-shutdown and
            // unlocked events from the previous run are written ahead of it.
            SaveEventLogToDatabase(PowerVM.Started(EventInfo));
         },
         ConditionLocations.AbstractDeviceInfoPostSerialNumberValidateInit, null);
      }

      /// <summary>
      /// Returns the same list when the logs are saved, or an empty list when there is no database.
      /// </summary>
      public List<WcfEventLog> SaveEventLogsToDatabase(List<WcfEventLog> logs)
      {
         if (SupportsDbAccess)
         {
            new EventLogGuiUpdater(logs).ManageUpdate(new LogInfo(DbConnectionString), EventManager);
            return logs;
         }
         else
         {
            return new List<WcfEventLog>(0);
         }
      }

      /// <summary>
      /// Single-log form; returns null instead of the log when there is no database.
      /// </summary>
      public WcfEventLog SaveEventLogToDatabase(WcfEventLog log)
      {
         if (SupportsDbAccess)
         {
            new EventLogGuiUpdater(new List<WcfEventLog>{ log }).ManageUpdate(new LogInfo(DbConnectionString), EventManager);
            return log;
         }
         else
         {
            return null;
         }
      }

      public void SetSelectedLanguage(Languages? language)
      {
         SelectedLanguage = language ?? mDefaultLanguage;
      }

      /// <summary>
      /// Switches only when the IDs differ. With no argument the device location is used, so
      /// DeviceLocation and CurrentLocation must be non-null here.
      /// </summary>
      public void UpdateCurrentLocation(WcfLocation location = null)
      {
         var deviceLocation = location ?? DeviceLocation;
         if (deviceLocation.Id != CurrentLocation.Id)
            SetCurrentLocation(deviceLocation);
      }

      /// <summary>
      /// The employee is set before the access log because the log reads SessionEmployee.Id.
      /// EventInfo receives the session before listeners are notified and the login and
      /// success-sound events are published.
      /// </summary>
      public void StartSession(LogInCompleteData logInData)
      {
         SessionEmployee = logInData.Employee;
         EventInfo.StartSession(logInData.WorkLocationParentId, logInData.WorkLocation, logInData.LocationGeneric, logInData.WorkOrder);
         WorkLocation = logInData.WorkLocation;
         LocationGeneric = logInData.LocationGeneric;
         SaveEventLogToDatabase(AccessLogBuilder.SessionStarted(EventInfo, SessionEmployee.Id, logInData.SpecialLogData));
         LocationIdCardVM?.ChangeSelection(WorkLocation?.Id ?? -1, LocationGeneric?.Id, logInData.WorkOrder);

         OnPropertyChanged(nameof(EventInfo));
         EventManager.GetEvent<LogInCompleteEvent>().Publish(logInData);
         EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Success, logInData.Employee.FirstName + " " + logInData.Employee.LastName));
      }

      /// <summary>
      /// Expects an active session, because SessionEmployee and EventInfo.SessionID are read before
      /// they are cleared at the end. Diagnostic sessions keep their overlays open and publish no
      /// logout event.
      /// </summary>
      public void EndSession(DateTime timeStamp, bool isDiagnosticsSession = false)
      {
         SaveEventLogToDatabase(AccessLogBuilder.SessionCompleted(EventInfo, SessionEmployee.Id, timeStamp));

         DeviceParameters.LastEmployeeAccessName = SessionEmployee.DisplayName; // default in case we go into Locked state

         if (!isDiagnosticsSession)
            Overlay?.ClearAllOverlays(OverlayFinishTypes.OverlayLogout);

         if (SupportsDbAccess)
         {
            using (var conn = DalFactory.GetDbConnection(DbConnectionString))
            {
               conn.Open();
               
               // create history pending update message
               var pUpdate = new WcfPendingUpdate(PendingUpdateTypes.History_Insert | PendingUpdateTypes.Device | PendingUpdateTypes.DeviceParameters_Update | PendingUpdateTypes.ToolInventory_Update | PendingUpdateTypes.EventLog | PendingUpdateTypes.Transaction_Insert_If_Necessary, EventInfo.SessionID.Value, timeStamp);
               pUpdate.LocationId = Device.InventoryLocationId;
               // The pending update is tied to this session ID and timestamp and carries the
               // device's inventory location.
               new PendingUpdateDb(conn).UpdateForDevice(pUpdate);
               
               // update last access employee name
               var parDb = new ToolControlDatabase.Update.DeviceParametersDb(conn);
               parDb.UpdateSingleParameter(ParameterNamesDevice.LastAccessEmployeeName, SessionEmployee.DisplayName);
            }
            EventManager.GetEvent<ServiceConnectionPulseEvent>().Publish(false);
         }

         EventInfo.EndSession();
         // Returning to the locked placeholder rather than null keeps SessionEmployee readable
         // after logout.
         SessionEmployee = EmployeeDefaults.EmployeeLocked;
         LocationIdCardVM?.ChangeSelection(-1, null);
         if(!isDiagnosticsSession)
            EventManager.GetEvent<LogOutCompleteEvent>().Publish(new object());

         OnPropertyChanged(nameof(EventInfo));
      }

      public void Shutdown()
      {
         Log.Write("Shutting down");
         Dispose();
      }

      /// <summary>
      /// Runs only with a database. The event time is the last heartbeat plus one interval, capped
      /// at now: a heartbeat at 10:00:00 gives 10:01:00, while a heartbeat at 10:00:30 with startup
      /// at 10:01:00 gives 10:01:30, capped to 10:01:00.
      /// </summary>
      private void CheckForProperShutdown()
      {
         ErrorHandlerFactory.Get(() =>
         {
            if (SupportsDbAccess)
            {
               // define nowUtc with already subtracted time so can't be after the software has started running since defaults to DateTime.UtcNow
               var nowUtc = DeviceParameters.HeartbeatTime.AddMilliseconds(PERIODIC_TIMER_REFRESH_MSECS);
               if (nowUtc > DateTime.UtcNow)
                  nowUtc = DateTime.UtcNow;

               int? employeeId = DeviceParameters.LoggedInEmployeeId;
               if (employeeId == -1) // ignore old, related to old localhost_server version as a magic number
                  employeeId = null;

               // ProperShutdown and Locked are read from the stored parameters before the first
               // heartbeat below overwrites ProperShutdown.
               if (!DeviceParameters.ProperShutdown)
               {
                  Log.Write(Log.Type.IMPORTANT, $"Improper shutdown detected, last recorded time {DeviceParameters.HeartbeatTime:g}, eventTime {nowUtc:g}, employeeId {employeeId?.ToString()}");
                  SaveEventLogToDatabase(PowerVM.FailedImproper(EventInfo, employeeId, nowUtc));
               }

               if (!DeviceParameters.Locked)
               {
                  Log.Write(Log.Type.IMPORTANT, "Device not properly locked at last shutdown detected.");
                  SaveEventLogToDatabase(PowerVM.ShutdownUnlocked(EventInfo, employeeId, nowUtc));
               }

               // The heartbeat fires once immediately, after the previous state has been checked,
               // and then every minute.
               mPeriodicTimer = new RepeatingTimer(OnUpdateHeartbeatTimerElapsed, PERIODIC_TIMER_REFRESH_MSECS);
               OnUpdateHeartbeatTimerElapsed();
               mPeriodicTimer.Start();
            }
         },
         ConditionLocations.AbstractDeviceInfoCheckProperShutdown, null).Invoke();
      }

      public bool AreThereUnsavedChanges()
      {
         // True if either the hardware layer or the overlay reports changes; false when neither
         // exists.
         return (HardwareLayer?.AreThereUnsavedChanges() ?? false) || (Overlay?.IsChanged ?? false);
      }

      public void SetLoggedInEmployee(WcfEmployee currentEmployee, bool[] permissions)
      {
         CurrentEmployeePermissionsAtDevice = permissions;
         base.SetCurrentEmployee(currentEmployee);
         mPeriodicTimer?.ForceExpire(); // send an update upon employee login event and upon employee logout event
      }

      public void SetLoggedOutEmployee()
      {
         CurrentEmployeePermissionsAtDevice = mLockedUserPermissions;
         base.SetCurrentEmployee(EmployeeDefaults.EmployeeLocked);
         mPeriodicTimer?.ForceExpire(); // send an update upon employee login event and upon employee logout event
      }

      public void CloseAllOverlays(OverlayFinishTypes finishType)
      {
         Overlay?.ClearAllOverlays(finishType);
      }

      /// <summary>
      /// Null until the hardware layer exists.
      /// </summary>
      public override AbstractToolDisplayListVM ToolListManager => HardwareLayer?.ToolListManager;

      /// <summary>
      /// Only logs the network state for diagnostics; nothing else reacts to the change.
      /// </summary>
      private void OnNetworkAddressChanged(object sender, EventArgs e)
      {
         Log.Write("Network address changed event: " + NetworkHelper.GetIpConfigOutput());
         Log.Write("Wireless status: " + NetworkHelper.GetWirelessConfigOutput());
      }
   }
}
