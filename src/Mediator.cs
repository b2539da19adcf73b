/*
 * Runs one tool-control device on top of AbstractDeviceInfo. It loads the device's record,
 * location, admin ancestor and contact from the database, and owns a service connection plus four
 * background monitors. It keeps printers, service parameters, location config and the Customer API
 * license flag current by handling events from EventManager. The constructor subscribes the five
 * handlers and Dispose unsubscribes the same five. InitializeSubClass reads DeviceLocation.Id, so
 * the device location must already be loaded when it runs. HotLinkCommand turns hot link data into
 * mass tool edits and into overlays that match the navigation type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Common;
using Common.Hardware;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using static ToolControlDevice.Events;
using ToolControlDevice.Hardware;
using ToolControlDevice.Printer;
using ToolControlDevice.ServiceInterface;
using ToolControlGUI;
using ToolControlGUI.Employees;
using ToolControlGUI.Licensing;
using ToolControlGUI.Locations;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.Printer;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.IssuedTools;
using ToolControlGUI.ToolCrib.Signatures;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Events;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Misc;
using ToolControlSystem.ThreadTimers;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice
{
    /// <summary>
    /// Device-side mediator between the GUI view models, the database layer and the service
    /// connection. The GUI type chosen for this device (GuiType) picks both the setup manager and
    /// the look of the employee ID card.
    /// </summary>
    public class Mediator : AbstractDeviceInfo
    {
        #region Properties
        /// <summary>
        /// The three service properties below read this field, and each returns null while it is
        /// unset or not connected.
        /// </summary>
        private DeviceServiceConnectionManager mServiceConnectionManager;
        private MaintenanceMonitor mMaintenanceMonitor;
        private PastDueMonitor mPastDueIssuedToolMonitor;
        private DateChangeMonitor mDateChangeMonitor;
        private AndonLightMonitor mAndonLightMonitor;

        /// <summary>
        /// Callers must handle null here, because a disconnected or disposed manager yields no
        /// proxy.
        /// </summary>
        public override IAdminClientService ServiceInterface =>
            mServiceConnectionManager?.IsConnected == true
                ? mServiceConnectionManager.DeviceService
                : null;

        public override IFileStreamService StreamInterface =>
            mServiceConnectionManager?.IsConnected == true
                ? mServiceConnectionManager.StreamService
                : null;

        public override WcfServiceInfo ServiceInfo =>
            mServiceConnectionManager?.IsConnected == true
                ? mServiceConnectionManager.ServiceInfo
                : null;
        #endregion
        #region Constructor

        /// <summary>
        /// Subscriptions made here are removed one for one in Dispose, so add any new handler to
        /// both places.
        /// </summary>
        public Mediator(InitializeResults initResults)
            : base(initResults)
        {
            // Fills Printers from the stored parameters before the update subscription exists, so
            // the list is usable from the start.
            DevicePrintersEditorVM.UpdatePrintersList(DeviceParameters, Printers);
            EventManager.GetEvent<PrintersUpdateEvent>().Subscribe(OnPrintersUpdated);
            RefreshCustomerApiIsLicensed();
            EventManager.GetEvent<LocationUpdateEvent>().Subscribe(OnLocationUpdated);
            EventManager.GetEvent<ServiceParametersUpdateEvent>().Subscribe(OnServiceParametersUpdated);
            EventManager.GetEvent<DateChangedEvent>().Subscribe(OnDateChanged);
            EventManager.GetEvent<LicenseRefreshedEvent>().Subscribe(OnLicenseRefreshed);
            // Nagging is on only when the configured alert level is Demanding; the
            // null-conditional skips the call when there is no sound manager.
            mSoundManager?.ChangeNagSetting(DeviceConfig.AudioAlertLevel == AudioAlertLevel.Demanding);

            // Only the ToolCrib GUI shows the "Attendant_Image" resource on the current employee's
            // card; all other GUI types use the plain card.
            CurrentEmployeeIdCardVM = (GuiType == GuiTypes.ToolCrib)
                ? new EmployeeIdCardVM(this, Application.Current.FindResource("Attendant_Image") as BitmapImage)
                : new EmployeeIdCardVM(this);
            SessionEmployeeIdCardVM = new EmployeeIdCardVM(this);
            LocationIdCardVM = new WorkLocationIdCardVM(this);

            // HotLinkCanExecute returns true, so this command is never disabled by its own state.
            HotLinkCommand = new AdvancedCommand(ErrorHandlerFactory, ConditionLocations.All)
            {
                CanExecuteDelegate = (x) => HotLinkCanExecute(),
                ExecuteDelegate = HotLinkExecute
            };
        }

        protected override AbstractNewDeviceSetup GetNewDeviceSetupManager()
        {
            return GetNewDeviceSetupForGuiType(base.GuiType, this);
        }

        /// <summary>
        /// Static so that callers without a Mediator can get a setup manager. GuiTypes.None throws
        /// NotSupportedException, and any value not listed throws NotImplementedException.
        /// </summary>
        public static AbstractNewDeviceSetup GetNewDeviceSetupForGuiType(GuiTypes guiType, AbstractDeviceInfo deviceInfo)
        {
            switch (guiType)
            {
                case GuiTypes.ToolCrib:
                    return new ToolCribManager.NewDeviceSetupToolCrib(deviceInfo);
                case GuiTypes.ToolboxLocker:
                    return new NewDeviceSetupToolboxLocker(deviceInfo);
                case GuiTypes.Kiosk:
                    return new NewDeviceSetupKiosk(deviceInfo);
                case GuiTypes.Portal:
                    return new NewDeviceSetupPortal(deviceInfo);
                case GuiTypes.None:
                    throw new NotSupportedException();
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Loads the device, its location, its admin ancestor and its contact over one open
        /// connection. Equipment details are written only after that connection is disposed.
        /// </summary>
        protected override void InitializeDeviceLocationAndEventInfo()
        {
            using (var db = DalFactory.GetDbConnection(DbConnectionString))
            {
                db.Open();
                var deviceGetter = new WcfDeviceGetter(db);

                // Looks the device up by its serial number; the result is dereferenced below
                // without a check, so a stored row is expected.
                var device = deviceGetter.GetByPrimaryKey(DeviceParameters.SerialNumber);
                Device = device;

                // CurrentLocation and DeviceLocation are set to the same object here.
                CurrentLocation = new WcfLocationGetter(db).GetByPrimaryKey(device.InventoryLocationId);
                DeviceLocation = CurrentLocation;

                // The admin ancestor of the inventory location becomes the parent location
                // recorded in event logs.
                var adminId = new LocationTreeDb(db).GetAdminAncestorId(device.InventoryLocationId);

                DeviceLocationIdCard.ChangeSelectionId(CurrentLocation.Id);

                // An existing EventInfo is updated in place rather than replaced, so repeated
                // calls keep the same instance.
                if (EventInfo == null)
                {
                    EventInfo = new EventLogInfo
                    {
                        DeviceLocationId = DeviceLocation.Id,
                        DeviceParentLocationId = adminId
                    };
                }
                else
                {
                    EventInfo.DeviceLocationId = DeviceLocation.Id;
                    EventInfo.DeviceParentLocationId = adminId;
                }

                // Stays null when the location has no contact id.
                ContactEmployee = DeviceLocation?.ContactId != null
                    ? new EmployeeDb(db).GetById(DeviceLocation.ContactId.Value)
                    : null;
            }

            // Passes the two helpers below as delegates rather than their results.
            DeviceDb.UpdateEquipmentInformation(DbConnectionString, Device, GetPcInformation, GetOsInformation);
        }

        /// <summary>
        /// Builds a board description from WMI BaseBoard data. Manufacturer "X" and product "Y"
        /// give "X Y". If only one is found, that one is returned alone. It returns null if neither
        /// is found or a query throws, and the exception is logged.
        /// </summary>
        private string GetPcInformation()
        {
            try
            {
                var baseBoardProduct = WmiHelper.RunQuery("BaseBoard", "Product");
                var baseBoardManufacturer = WmiHelper.RunQuery("BaseBoard", "Manufacturer");

                if (baseBoardManufacturer == null && baseBoardProduct == null)
                {
                    return null;
                }

                if (baseBoardManufacturer == null)
                {
                    return baseBoardProduct;
                }

                if (baseBoardProduct == null)
                {
                    return baseBoardManufacturer;
                }

                return baseBoardManufacturer + " " + baseBoardProduct;

            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the Environment OS version string, or null after logging if reading it throws.
        /// </summary>
        private string GetOsInformation()
        {
            try
            {
                return Environment.OSVersion.ToString();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return null;
        }

        /// <summary>
        /// The incoming list is written into DeviceParameters first and Printers is then rebuilt
        /// from those parameters, so swapping the two calls would rebuild from stale data.
        /// </summary>
        private void OnPrintersUpdated(List<PrinterConfig> printers)
        {
            DevicePrintersEditorVM.UpdateDeviceParameters(printers, DeviceParameters);
            DevicePrintersEditorVM.UpdatePrintersList(DeviceParameters, Printers);
        }

        private void OnLicenseRefreshed(object obj)
        {
            RefreshCustomerApiIsLicensed();
        }

        /// <summary>
        /// The event payload is not used; the parameters are read fresh from the database.
        /// </summary>
        private void OnServiceParametersUpdated(WcfServiceParameters obj)
        {
            // Refresh our device parameters if the service parameters changed
            using (var db = DalFactory.GetDbConnection(DbConnectionString))
            {
                db.Open();
                DeviceParameters.ServiceParameters = new ServiceParametersDb(db).GetServiceParameters();
            }
        }

        /// <summary>
        /// Creates the service connection from the stored URL, port and HTTPS flag, then the
        /// monitors. AndonLightMonitor needs DeviceLocation.Id and must have Init called after it
        /// is constructed.
        /// </summary>
        protected override void InitializeSubClass()
        {
            mServiceConnectionManager = new DeviceServiceConnectionManager(DeviceParameters.SerialNumber, DeviceParameters.ServiceUrl, DeviceParameters.ServicePort, DeviceParameters.ServiceUseHttps, this);
            mDateChangeMonitor = new DateChangeMonitor(EventManager);
            mMaintenanceMonitor = new MaintenanceMonitor(this);
            mPastDueIssuedToolMonitor = new PastDueMonitor(this);
            mAndonLightMonitor = new AndonLightMonitor(this, DeviceLocation.Id);
            mAndonLightMonitor.Init();
        }

        /// <summary>
        /// Reloads the applied config for this device's own location on any location update,
        /// whatever updatedId is. Location details are reloaded only when updatedId is the device's
        /// location.
        /// </summary>
        private void OnLocationUpdated(int updatedId)
        {
            WcfConfig newConfig;
            using (var db = DalFactory.GetDbConnection(DbConnectionString))
            {
                db.Open();
                newConfig = new WcfConfigGetter(db).GetAppliedConfigForLocationId(DeviceLocation.Id);
            }

            // A null config is taken to mean a pending update has not arrived yet. An existing
            // DeviceConfig is kept; with none, a default config tied to this location is used.
            if (newConfig == null)
            {
                Log.Write(Log.Type.Verbose, "NULL device config returned.  Assuming a pending update hasn't made it down yet.");

                if (DeviceConfig != null)
                {
                    Log.Write(Log.Type.Verbose, "Retaining existing DeviceConfig values for now");
                }
                else
                {
                    Log.Write(Log.Type.Verbose, "DeviceConfig is null, using default for now");
                    newConfig = AbstractDeviceInitializer.GetDefaultDeviceConfig();
                    newConfig.LocationId = DeviceLocation.Id;
                }
            }

            // When the existing config is kept, newConfig is still null here, so the language and
            // DeviceConfig stay unchanged.
            if (newConfig != null)
            {
                mDefaultLanguage = newConfig.Language;
                // The new default language is applied at once only when no employee is logged in,
                // so an active session keeps its chosen language.
                if (!IsEmployeeLoggedIn)
                {
                    SetSelectedLanguage(mDefaultLanguage);
                }

                DeviceConfig = newConfig;
            }
            // For example, updatedId 12 with the device at location 12 reloads the device,
            // location and event info; updatedId 7 does not.
            if (updatedId == DeviceLocation?.Id)
            {
                InitializeDeviceLocationAndEventInfo();
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Each owned object is disposed and then nulled, so a second Dispose call skips it. The
        /// handlers are removed before base.Dispose runs.
        /// </summary>
        public override void Dispose()
        {
            if (HardwareLayer != null)
            {
                HardwareLayer.Dispose();
                HardwareLayer = null;
            }
            if (mServiceConnectionManager != null)
            {
                mServiceConnectionManager.Dispose();
                mServiceConnectionManager = null;
            }
            if (mMaintenanceMonitor != null)
            {
                mMaintenanceMonitor.Dispose();
                mMaintenanceMonitor = null;
            }
            if (mPastDueIssuedToolMonitor != null)
            {
                mPastDueIssuedToolMonitor.Dispose();
                mPastDueIssuedToolMonitor = null;
            }
            if (mDateChangeMonitor != null)
            {
                mDateChangeMonitor.Dispose();
                mDateChangeMonitor = null;
            }
            if (mAndonLightMonitor != null)
            {
                mAndonLightMonitor.Dispose();
                mAndonLightMonitor = null;
            }
            
            EventManager.GetEvent<PrintersUpdateEvent>().Unsubscribe(OnPrintersUpdated);
            EventManager.GetEvent<LocationUpdateEvent>().Unsubscribe(OnLocationUpdated);
            EventManager.GetEvent<ServiceParametersUpdateEvent>().Unsubscribe(OnServiceParametersUpdated);
            EventManager.GetEvent<DateChangedEvent>().Unsubscribe(OnDateChanged);
            EventManager.GetEvent<LicenseRefreshedEvent>().Unsubscribe(OnLicenseRefreshed);

            base.Dispose();
        }
        /// <summary>
        /// The license is rechecked when the date changes, as well as on a license refresh.
        /// </summary>
        private void OnDateChanged(object obj)
        {
            RefreshCustomerApiIsLicensed();
        }
        protected override void AddLogRolloverDetails(System.Text.StringBuilder logInfo)
        {
            base.AddLogRolloverDetails(logInfo);

            // Adds one line to the log rollover details; a missing manager reads as NOT CONNECTED.
            logInfo.AppendLine("Service " + (mServiceConnectionManager?.IsConnected ?? false ? "CONNECTED" : "NOT CONNECTED"));
        }

        protected override AbstractShutdownHandler GetShutdownHandler(ShutdownRequestInfo shutdownRequest)
        {
            return new ShutdownHandlerDb(this, shutdownRequest);
        }

        /// <summary>
        /// Sets CustomerApiEnabled to true only when license info exists and has the flag set. A
        /// missing license or an exception gives false, and the exception is logged. Any change of
        /// value is logged as such; otherwise only a refresh is logged.
        /// </summary>
        private void RefreshCustomerApiIsLicensed()
        {
            var oldValue = CustomerApiEnabled;
            var newValue = false;

            try
            {
                newValue = (new LicenseGetter(null, base.GuiType)).LicenseInfo?.CustomerApiEnabled == true;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            if (oldValue != newValue)
            {
                Log.Write($"Licensed Customer API Enabled changed to {newValue}");
            }
            else
            {
                Log.Write("License refreshed");
            }

            CustomerApiEnabled = newValue;
        }

        #endregion

        #region HotLinks
        /// <summary>
        /// Bound by views to hot links; the command parameter is expected to be HotLinkCommandData.
        /// </summary>
        public ICommand HotLinkCommand { get; }

        private bool HotLinkCanExecute()
        {
            return true;
        }

        
        /// <summary>
        /// Any other parameter type is ignored without logging. The edit runs first, then
        /// navigation, so one link can do both. "Ignoring null hot link request" is logged whenever
        /// there is no navigation, even if an edit ran.
        /// </summary>
        private void HotLinkExecute(object data)
        {
            if (data is HotLinkCommandData commandData)
            {
                if (commandData.EditOperation != null)
                {

                    // The mass edit is bound to this device's location and is launched before it
                    // is executed.
                    var massEdit = MassToolEditFactory.GetMassToolEditUpdater(commandData.EditOperation, this, DeviceLocation.Id);
                    
                    massEdit.Launch();
                    massEdit.Execute();
                }

                if (commandData.NavigationOperation != null)
                {
                    var navInfo = commandData.NavigationOperation;

                    Log.Write(navInfo.LogInfo());

                    switch (navInfo.Type)
                    {
                        // These target types need no action on the device.
                        case HotLinkTargetTypes.Standard:
                        case HotLinkTargetTypes.DashboardTitle:
                        case HotLinkTargetTypes.ReportDashboardCategory:
                        case HotLinkTargetTypes.MaximizeApplication:
                        case HotLinkTargetTypes.SpecificEmployeeData:
                        case HotLinkTargetTypes.EmployeeMainListSelection:
                            break;
                        case HotLinkTargetTypes.DevicePersonalToolsReportSettings:
                            var commitTool = new CommitToolOverlayVM(this, CurrentEmployee, navInfo.Id);
                            commitTool.Launch();
                            break;

                        case HotLinkTargetTypes.EmployeeMainListPersonalTools:
                            var personalToolsData = PersonalToolsEditorVM.LoadDataFromService(this, navInfo.Id);
                            // A null result from the service shows an ItemNotFound message instead
                            // of the editor.
                            if (personalToolsData == null)
                            {
                                new MessageOverlayVM(LocalizedText.GUIStrings.ItemNotFound, this).Launch();
                            }
                            else
                            {
                                personalToolsData.LaunchInOverlay();
                            }

                            break;

                        case HotLinkTargetTypes.AdminSignatureReward:
                            var signatureData = new SignaturePadVM(this, navInfo.AdditionalId, navInfo.Id);
                            signatureData.Launch();
                            break;

                        case HotLinkTargetTypes.EmployeeMainListToolTransfers:
                            // The overlay is launched first and then given the navigation info to
                            // transfer custody.
                            var toolsData = new CustodyBulkTransferVM(this, null, null, DeviceLocation.Id);
                            toolsData.Launch();
                            toolsData.TransferCustody(navInfo);
                            break;

                        case HotLinkTargetTypes.ToolResize:
                            var sizeData = new FullToolQuantityUpdateOverlayVM(this, navInfo.Id, DeviceLocation.Id);
                            break;

                        // Types not listed above throw, naming the unhandled type.
                        default:
                            throw new NotImplementedException($"TargetType {navInfo.Type} not implemented");
                    }

                    return;
                }

                Log.Write("Ignoring null hot link request");
            }
        }

        #endregion
    }
}
