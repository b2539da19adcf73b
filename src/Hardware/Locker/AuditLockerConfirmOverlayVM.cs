/*
 * Shows an overlay asking the user to confirm or decline one locker audit, with the audit's tools
 * listed and filtered by the audit's tool type. The constructor loads a display cache and, for
 * status or maintenance audits, the type ids that narrow the filter. It then builds the sorted,
 * filtered collection view on the UI thread and subscribes to tool updates and the RFID
 * logout-ready event, and OnFinished removes those subscriptions. Confirm and Exception each pass
 * a single event log to the results callback and then finish the overlay, while tool update events
 * reload matching rows from the database and refresh the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
    public class AuditLockerConfirmOverlayVM : AbstractOverlayVM, IToolGridDevice
    {
        public string UserInstructions { get; }
        public string ConfirmInstructions { get; }
        /// <summary>
        /// Calls the cache's getter on every read rather than storing a value at construction.
        /// </summary>
        public string PrimaryHeader => mToolDisplayCache.PrimaryHeaderGetter();
        public ICommand ConfirmCommand { get; }
        public ICommand ExceptionCommand { get; }
        public ICommand EditInstanceCommand { get; }
        public ICollectionView ToolsView { get; private set; }
        public AuditScreenObject Audit { get; }
        private readonly ToolDisplayCache mToolDisplayCache;
        private readonly Action<AuditScreenObject, List<WcfEventLog>> mResultsCallback;
        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Status or maintenance type ids a tool must carry to pass the filter; an empty list means
        /// any status or maintenance record is enough, and the other audit types ignore it.
        /// </summary>
        private readonly List<int> mFilterIdMatches;
        /// <summary>
        /// Only OnToolUpdateEvent takes this lock, so overlapping update events reload entries one
        /// at a time.
        /// </summary>
        private readonly object mCollectionLockObject = new object();
        /// <summary>
        /// Assigned inside the UI-thread action in the constructor; ToolsView wraps it.
        /// </summary>
        private ObservableCollectionRange<AuditToolDisplay> mToolCollection;

        public AuditLockerConfirmOverlayVM(AuditScreenObject audit, IEnumerable<AuditToolDisplay> auditTools, IDeviceInfo deviceInfo, Action<AuditScreenObject, List<WcfEventLog>> resultsCallback, bool isLastConfirm)
            : base(deviceInfo)
        {
            Audit = audit;
            mDeviceInfo = deviceInfo;
            mResultsCallback = resultsCallback;

            UserInstructions = audit.AuditType.CustomText.ToString();
            // The door hint is added only for the final audit of a run whose type assumes
            // confirmation: isLastConfirm true and AssumeConfirm true give Confirm, a new line,
            // then (Close Door).
            ConfirmInstructions = (isLastConfirm && audit.AuditType.AssumeConfirm) ? GUIStrings.Confirm + "\n(Close Door)" : GUIStrings.Confirm;
            // CanExecute always returns true, so the command itself never disables the button.
            ConfirmCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory, ConditionLocations.AuditLockerConfirmOverlayVM_ConfirmCommand_Execute, HandlerType.NonFatal)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => ConfirmCommandExecute()
            };

            ExceptionCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory, ConditionLocations.AuditLockerConfirmOverlayVM_ExceptionCommand_Execute, HandlerType.NonFatal)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => ExceptionCommandExecute()
            };

            // ExecuteDelegate receives the command parameter, which EditInstanceCommandExecute
            // acts on only when it is an AuditToolDisplay.
            EditInstanceCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory, ConditionLocations.AuditLockerConfirmOverlayVM_EditInstanceCommand_Execute, HandlerType.NonFatal)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = EditInstanceCommandExecute
            };

            // The cache and filter ids must be loaded before the view is built, because the filter
            // set on the view reads mFilterIdMatches.
            using (var dbConnection = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                dbConnection.Open();
                mToolDisplayCache = new ToolDisplayCache(dbConnection, mDeviceInfo.UserDefinedFieldCache);
                mFilterIdMatches = GetFilterIdMatchList(Audit.AuditType, dbConnection);
            }

            // Enumerated once here on the calling thread, before the UI-thread action builds the
            // collection from the list.
            var auditToolList = auditTools.ToList();

            // Setting Filter makes the view call ToolsViewFilter for each item, and items are
            // sorted descending by issued description string.
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                mToolCollection = new ObservableCollectionRange<AuditToolDisplay>(auditToolList);
                ToolsView = CollectionViewSource.GetDefaultView(mToolCollection);
                ToolsView.Filter = ToolsViewFilter;
                ToolsView.SortDescriptions.Add(new SortDescription(nameof(AuditToolDisplay.IssuedToolDescriptionString), System.ComponentModel.ListSortDirection.Descending));
            });
            // ToolsView is read after the helper returns, so this relies on the UI-thread action
            // having already run.
            ThreadHelper.RefreshOnUIThread(ToolsView);

            // Both handlers are delivered on the UI thread, and the final true keeps a strong
            // reference, so OnFinished must unsubscribe or the event manager keeps this overlay
            // referenced.
            mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdateEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread, true);
            mDeviceInfo.EventManager.GetEvent<ToolControlDevice.Events.RfidHardwareReadyForLogout>().Subscribe(OnRfidHardwareReadyForLogout, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread, true);
        }

        protected override void OnFinished()
        {
            mDeviceInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdateEvent);
            mDeviceInfo.EventManager.GetEvent<ToolControlDevice.Events.RfidHardwareReadyForLogout>().Unsubscribe(OnRfidHardwareReadyForLogout);
            // Unsubscribing before base finishing stops tool updates or logout signals from
            // reaching a finished overlay.
            base.OnFinished();
        }

        public override void Activate()
        {
            // The prompt for the audit's tool type is published each time the overlay is
            // activated, before base activation.
            mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(GetAudioPrompt(Audit.AuditType.ToolType));
            base.Activate();
        }

        /// <summary>
        /// NearbyTools, Everything and Issued get an empty list; Status and Maintenance read the
        /// type ids linked to the audit type id; any other value throws.
        /// </summary>
        public static List<int> GetFilterIdMatchList(WcfAuditType auditType, System.Data.Common.DbConnection dbConnection)
        {
            switch (auditType.ToolType)
            {
                case AuditToolTypes.NearbyTools:
                case AuditToolTypes.Everything:
                case AuditToolTypes.Issued:
                    return new List<int>(0);
                case AuditToolTypes.Status:
                    return new AuditTypeDb(dbConnection).GetStatusTypeIdsForAuditTypeId(auditType.Id);
                case AuditToolTypes.Maintenance:
                    return new AuditTypeDb(dbConnection).GetMaintenanceTypeIdsForAuditTypeId(auditType.Id);
                default:
                    throw new NotImplementedException(auditType.ToolType.ToString());
            }
        }

        /// <summary>
        /// Status and Issued share the issued prompt, NearbyTools asks for the NONE sound, and
        /// unknown types throw.
        /// </summary>
        public static SoundInfo GetAudioPrompt(AuditToolTypes auditToolType)
        {
            switch (auditToolType)
            {
                case AuditToolTypes.Everything:
                    return new SoundInfo(SoundFiles.RESTRICTED_ACCESS_EVERYTHING);
                case AuditToolTypes.Maintenance:
                    return new SoundInfo(SoundFiles.RESTRICTED_ACCESS_INVENTORY);
                case AuditToolTypes.Status:
                case AuditToolTypes.Issued:
                    return new SoundInfo(SoundFiles.RESTRICTED_ACCESS_ISSUED);
                case AuditToolTypes.NearbyTools:
                    return new SoundInfo(SoundFiles.NONE);
                default:
                    throw new NotImplementedException(auditToolType.ToString());
            }
        }

        /// <summary>
        /// A null tool, which includes any item that is not an AuditToolDisplay, is excluded before
        /// the type switch.
        /// </summary>
        public static bool ToolsViewFilter(ToolDisplay tool, AuditToolTypes auditToolType, List<int> filterIdMatches)
        {
            if (tool == null)
                return false;

            switch (auditToolType)
            {
                case AuditToolTypes.NearbyTools:
                case AuditToolTypes.Everything:
                    // Issued tools are shown plus any tool outside a kit, so an unissued tool that
                    // is in a kit is hidden.
                    return tool.IsIssued || !tool.IsInKit;
                case AuditToolTypes.Issued:
                    return tool.IsIssued;
                case AuditToolTypes.Status:
                    // With ids {3}, a tool passes only if one of its statuses has type id 3; with
                    // no ids, any tool having at least one status passes.
                    return filterIdMatches.Count != 0 ? tool.ToolStatusesCollection.Any(ts => filterIdMatches.Contains(ts.StatusType.Id)) : tool.ToolStatusesCollection.Count > 0;
                case AuditToolTypes.Maintenance:
                    // Same rule as Status but matched on each maintenance record's
                    // MaintenanceTypeId.
                    return filterIdMatches.Count != 0 ? tool.ToolMaintenances.Any(ts => filterIdMatches.Contains(ts.MasterMaintenance.MaintenanceTypeId)) : tool.ToolMaintenances.Count > 0;
                default:
                    throw new NotImplementedException(auditToolType.ToString());
            }
        }

        private void ExceptionCommandExecute()
        {
            // The callback is optional; OnFinished runs whether or not one was supplied.
            mResultsCallback?.Invoke(Audit, new List<WcfEventLog> { AuditLogBuilder.DrawerDeclined(mDeviceInfo.EventInfo, audit: Audit.AuditType) });
            OnFinished();
        }

        private void ConfirmCommandExecute()
        {
            mResultsCallback?.Invoke(Audit, new List<WcfEventLog> { AuditLogBuilder.DrawerConfirmed(mDeviceInfo.EventInfo, audit: Audit.AuditType) });
            OnFinished();
        }

        private void EditInstanceCommandExecute(object selectedItem)
        {
            // Null and items of other types are ignored; a matching item opens a commit overlay
            // for that tool's id.
            if (selectedItem is AuditToolDisplay audit)
            {
                new CommitToolOverlayVM(mDeviceInfo, mDeviceInfo.SessionEmployee, audit.Id, toolChangeVM: new DeviceToolChangeVM(mDeviceInfo, true)).Launch();
            }
        }

        /// <summary>
        /// Adapts the view's object-based filter to the static rule using this overlay's audit type
        /// and id list.
        /// </summary>
        private bool ToolsViewFilter(object item) => ToolsViewFilter((item as AuditToolDisplay)?.Tool, Audit.AuditType.ToolType, mFilterIdMatches);

        private void OnRfidHardwareReadyForLogout(bool hasToolChanges)
        {
            // Any logout-ready signal while this overlay is open hard-cancels it; hasToolChanges
            // is not used here.
            Log.Write(Log.Type.FULL, "Closing audit confirm window due to unexpected door close");
            HardCancel(OverlayFinishTypes.CancelOperationComplete);
        }


        private void OnToolUpdateEvent(List<int> toolIds)
        {
            lock (mCollectionLockObject)
            {
                using (var dbConnection = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
                {
                    dbConnection.Open();
                    var getter = new ToolDisplayGetter(dbConnection, mToolDisplayCache, mDeviceInfo.UserDefinedFieldCache);
                    foreach (var toolId in toolIds)
                    {
                        // Ids absent from this overlay's collection are still fetched, then
                        // skipped by the null check.
                        var auditTool = mToolCollection.FirstOrDefault(t => t.Id == toolId);
                        var latestTool = getter.GetByPrimaryKey(toolId);
                        auditTool?.ReloadToolDisplay(latestTool);
                    }
                }
            }

            // Refreshing after reload reapplies filter and sort, so a tool whose issue or status
            // changed can appear or disappear.
            ThreadHelper.RefreshOnUIThread(ToolsView);
        }
    }
}
