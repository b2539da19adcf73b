/*
 * Backs the About overlay for a device. On construction it loads licence details from the file
 * located for FileTypes.TcmsLicense, then fills SelectedToolDisplay from the database for the
 * device's current tool. It subscribes to two events. A tool update re-runs the database lookup
 * when it names this device's tool. A completed log-out raises a change notification for every
 * property. Dispose releases both subscriptions, and OnFinished calls it before the base class
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Linq;

using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Licensing;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlOperations.FileTransfer;
using System.Reflection;
using ToolControlOperations.EventLog.Events.Device;

namespace ToolControlDevice.OverlayControls
{
    public class AboutOverlayVM : AbstractStandardDeviceOverlayVM
    {
        private ToolDisplay mSelectedToolDisplay;
        private readonly IDeviceInfo mDeviceInfo;

        public ToolDisplay SelectedToolDisplay
        {
            get { return mSelectedToolDisplay; }
            private set { mSelectedToolDisplay = value; OnPropertyChanged(nameof(SelectedToolDisplay)); }
        }

        public ICommand EditToolMaintenanceCommand { get; }

        public IDeviceInfo DeviceInfo { get { return mDeviceInfo; } }

        public LicenseInfoVM LicenseInfo { get; }

        public string SoftwareVersion { get; } = "9.6.6.0508";

        public AboutOverlayVM(IDeviceInfo info)
            : base(GUIStrings.About, info)
        {
            mDeviceInfo = info;

            EditToolMaintenanceCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.AboutOverlayVMEditToolMaintenance, HandlerType.FunctionCallForQueue)
            {
                CanExecuteDelegate = x => false,
                ExecuteDelegate = x =>
                {
                }
            };

            // A licence file that is missing or fails to load is only logged, so the overlay still
            // opens with the newly constructed, unloaded LicenseInfo.
            LicenseInfo = new LicenseInfoVM();

            try
            {
                FileTypesLocator licensedAccessoriesConnectedCheckLocator = new FileTypesLocator(FileTypes.TcmsLicense);
                LicenseInfo.LoadFromFile(licensedAccessoriesConnectedCheckLocator.FullPath);
            }
            catch (Exception e)
            {
                Common.Log.Write(e);
            }

            // Runs after the licence load and before the subscriptions, so the first tool lookup
            // completes inside the constructor.
            RefreshItems();

            mDeviceInfo.EventManager.GetEvent<Events.LogOutCompleteEvent>().Subscribe(OnLogOutCompleteEvent, true);
            mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdatedEvent, true);
        }

        private void OnToolUpdatedEvent(List<int> updatedList)
        {
            // Example: with ToolId 7, an update list of {3, 7} triggers a reload, while {3, 5}
            // does nothing, and so does a device with no ToolId.
            if (mDeviceInfo.Device.ToolId.HasValue && updatedList.Contains(mDeviceInfo.Device.ToolId.Value)) RefreshItems();
        
        }

        private void OnLogOutCompleteEvent(object obj)
        {
            // An empty property name tells WPF bindings that every property may have changed, so
            // all bound values are re-read after log-out.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Without this call the event manager keeps delivering tool-update and log-out events to
        /// this instance.
        /// </summary>
        public void Dispose()
        {
            mDeviceInfo.EventManager.GetEvent<Events.LogOutCompleteEvent>().Unsubscribe(OnLogOutCompleteEvent);
            mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdatedEvent);
        }

        private void RefreshItems()
        {
            try
            {
                // Devices without database access skip the lookup, so SelectedToolDisplay stays as
                // it was, which is null until a lookup succeeds.
                if (mDeviceInfo.SupportsDbAccess)
                {
                    using (var dbConnection = DalFactory.GetDbConnection(Info.DbConnectionString))
                    {
                        dbConnection.Open();

                        var toolDisplayGetter = new ToolDisplayGetter(dbConnection, mDeviceInfo.UserDefinedFieldCache);

                        // ToolId.Value throws when the device has no tool; the catch below logs
                        // that like any database error and leaves the previous display in place.
                        SelectedToolDisplay = toolDisplayGetter.GetByPrimaryKey(mDeviceInfo.Device.ToolId.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Common.Log.Write(e);
            }
        }

        protected override void OnFinished()
        {
            Dispose();
            base.OnFinished();
        }
    }
}
