using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Threading;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlGUI.Employees;
using ToolControlGUI.Printer;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.ErrorHandlers;
using ToolControlGUI.Sound;
using ToolControlGUI.Tools;
using ToolControlGUI.UserDefinedFields;
using ToolControlDatabase;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI
{
    /// <summary>
    /// Base of a display manager (the data context of a main window): owns the display's events,
    /// error handler, overlays (<see cref="Overlay"/>, shown over the window's main content) and
    /// sound; keeps who is logged in, where the display is and its language; and writes its state
    /// into the log each time the log rolls over to a new file. The primary instance of a program
    /// (the one holding the program mutex, or a test's primary instance) plays the sounds.
    /// </summary>
    public abstract class AbstractDisplayManagerInfo : NotifyPropertyChangedBase, IDisplayManagerInfo, IDisposable
    {
        /// <summary>The language the display returns to when no employee's language applies.</summary>
        protected Languages mDefaultLanguage;

        /// <summary>The display's sound player; null on an instance that is not the program's primary one.</summary>
        protected SoundManager mSoundManager;

        private Languages mSelectedLanguage;
        // Nobody is logged in at first: the locked employee, whose badge the login checks compare scans with.
        private WcfEmployee mCurrentEmployee = EmployeeDefaults.EmployeeLocked;
        private WcfLocation mCurrentLocation;
        private EventLogInfo mEventInfo;
        private bool mCustomerApiEnabled;
        private EmployeeIdCardVM mCurrentEmployeeIdCardVM;

        //---------------------------------------------------------------------------------------------
        /// <param name="guiType">The kind of program.</param>
        /// <param name="dbConnectionString">The display's database; null when it has none.</param>
        /// <param name="programMutex">The mutex that keeps the program single; null when another instance holds it.</param>
        /// <param name="isPrimaryTestInstance">Makes a test's instance (without mutex) the primary one.</param>
        protected AbstractDisplayManagerInfo(GuiTypes guiType, DbConnectionStringBuilder dbConnectionString, Mutex programMutex, bool isPrimaryTestInstance = false)
        {
            GuiType = guiType;
            DbConnectionString = dbConnectionString;
            ProgramMutex = programMutex;
            EventManager = new EventAggregator();
            Overlay = new OverlayManager();
            ErrorHandlerFactory = new ErrorHandlerFactory(this).Handle;
            UserDefinedFieldCache = new UserDefinedFieldCacheManager();
            Printers = new List<PrinterConfig>();
            CustomizationOptions = new CustomizationManager();

            RefreshUserDefinedFieldCache();

            if (programMutex != null || isPrimaryTestInstance)
            {
                mSoundManager = new SoundManager(EventManager, () => SoundManagerNagLevel);
                Log.LogRolloverEvent += OnLogRollover;
            }
        }

        public GuiTypes GuiType { get; }

        public DbConnectionStringBuilder DbConnectionString { get; }

        /// <summary>The program's single-instance mutex; null when another instance holds it.</summary>
        public Mutex ProgramMutex { get; }

        public IEventAggregator EventManager { get; }

        public IErrorHandlerFactory ErrorHandlerFactory { get; }

        /// <summary>The display's overlays, which the main window shows over its main content.</summary>
        public OverlayManager Overlay { get; }

        public UserDefinedFieldCacheManager UserDefinedFieldCache { get; }

        public List<PrinterConfig> Printers { get; }

        public CustomizationManager CustomizationOptions { get; }

        public virtual IAdminClientService ServiceInterface => null;

        public virtual IFileStreamService StreamInterface => null;

        public virtual WcfServiceInfo ServiceInfo => null;

        /// <summary>What identifies the display in logs and shown output; the computer's name by default.</summary>
        public virtual string SystemIdentifier => Environment.MachineName;

        public virtual AbstractToolDisplayListVM ToolListManager => null;

        /// <summary>The alert level the sound manager nags by, unless told otherwise.</summary>
        protected virtual AudioAlertLevel SoundManagerNagLevel => AudioAlertLevel.None;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The display's language. Setting a different one makes it the culture of the screens and
        /// publishes <see cref="CultureChangedEvent"/>.
        /// </summary>
        public Languages SelectedLanguage
        {
            get => mSelectedLanguage;
            protected set
            {
                bool changed = value != mSelectedLanguage;
                mSelectedLanguage = value;
                ThreadHelper.SetGuiCulture(value);
                if (changed)
                {
                    OnPropertyChanged(nameof(SelectedLanguage));
                    EventManager.GetEvent<CultureChangedEvent>().Publish(value);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The employee using the display; the locked employee when nobody is logged in.</summary>
        public WcfEmployee CurrentEmployee => mCurrentEmployee;

        /// <summary>Whether an employee (not the locked placeholder) is logged in.</summary>
        public bool IsEmployeeLoggedIn => mCurrentEmployee != null && mCurrentEmployee.Id != EmployeeDefaults.EmployeeLocked.Id;

        public EmployeeIdCardVM CurrentEmployeeIdCardVM
        {
            get => mCurrentEmployeeIdCardVM;
            protected set
            {
                mCurrentEmployeeIdCardVM = value;
                OnPropertyChanged(nameof(CurrentEmployeeIdCardVM));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes the employee the current one and publishes <see cref="CurrentEmployeeUpdatedEvent"/>.</summary>
        public void SetCurrentEmployee(WcfEmployee employee)
        {
            Log.Write($"Current employee changing from {mCurrentEmployee?.Id} to {employee?.Id}");
            mCurrentEmployee = employee;
            OnPropertyChanged(nameof(CurrentEmployee));
            OnPropertyChanged(nameof(IsEmployeeLoggedIn));
            EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Publish(employee);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Where the display works now.</summary>
        public WcfLocation CurrentLocation
        {
            get => mCurrentLocation;
            protected set
            {
                mCurrentLocation = value;
                OnPropertyChanged(nameof(CurrentLocation));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes the location the current one and publishes <see cref="CurrentLocationUpdatedEvent"/>.</summary>
        public void SetCurrentLocation(WcfLocation location)
        {
            Log.Write($"Current location changing from {mCurrentLocation?.Id} to {location?.Id}");
            CurrentLocation = location;
            EventManager.GetEvent<CurrentLocationUpdatedEvent>().Publish(location);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The context of the event-log rows the display writes.</summary>
        public EventLogInfo EventInfo
        {
            get => mEventInfo;
            protected set
            {
                mEventInfo = value;
                OnPropertyChanged(nameof(EventInfo));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the licence enables the customer API.</summary>
        public bool CustomerApiEnabled
        {
            get => mCustomerApiEnabled;
            protected set
            {
                mCustomerApiEnabled = value;
                OnPropertyChanged(nameof(CustomerApiEnabled));
            }
        }

        //---------------------------------------------------------------------------------------------
        public bool IsOverlayShowing(AbstractOverlayVM ignoredOverlay = null)
        {
            return Overlay.IsShowing(ignoredOverlay);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the display's state to the lines written at the top of each new log file.</summary>
        protected virtual void AddLogRolloverDetails(StringBuilder logInfo)
        {
            logInfo.AppendLine($"GuiType: {GuiType}  System: {SystemIdentifier}  Language: {SelectedLanguage}");
            logInfo.AppendLine($"CurrentEmployee: {CurrentEmployee?.Id.ToString() ?? "(null)"}  CurrentLocation: {CurrentLocation?.Id.ToString() ?? "(null)"}");
            logInfo.AppendLine($"Overlay: {Overlay.CurrentOverlay?.GetType().Name ?? "(none)"}");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finishes the overlays, stops the sound and leaves the log's rollover.</summary>
        public virtual void Dispose()
        {
            Log.LogRolloverEvent -= OnLogRollover;
            Overlay.ClearAllOverlays(OverlayFinishTypes.Other);
            mSoundManager?.Dispose();
            mSoundManager = null;
        }

        //---------------------------------------------------------------------------------------------
        private void OnLogRollover()
        {
            try
            {
                var logInfo = new StringBuilder();
                AddLogRolloverDetails(logInfo);
                Log.Write(logInfo.ToString());
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the user-defined fields from the display's database, when it has one.</summary>
        private void RefreshUserDefinedFieldCache()
        {
            if (DbConnectionString == null)
            {
                return;
            }
            try
            {
                using (DbConnection connection = DalFactory.GetDbConnection(DbConnectionString))
                {
                    connection.Open();
                    UserDefinedFieldCache.RefreshCache(connection);
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Warning, "User-defined fields not read: " + ex.Message);
            }
        }
    }
}
