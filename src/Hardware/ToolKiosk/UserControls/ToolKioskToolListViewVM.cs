using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase.DisplayClasses;
using static ToolControlDevice.Events;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlGUI.Tools;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// VM for showing list of tools to be picked up or delivered
    /// </summary>
    public class ToolKioskToolListViewVM : AbstractToolListVM<IDropOffToolDisplay>
    {
        #region Privates

        private readonly IDeviceInfo mDeviceInfo;

        private readonly Action<bool> mToolListUpdatedCallback;

        private bool mIsAllGood;

        private int mNumForPickUp;

        private int mNumForDelivery;

        #endregion

        #region Publics

        /// <summary>
        /// Stowed tool lists for the tools to be picked up or delivered
        /// </summary>
        public List<(WcfToolInProcess toolInProcess, IDropOffToolDisplay displayTool)> ToolsInProgress { get; private set; } = new List<(WcfToolInProcess toolInProcess, IDropOffToolDisplay displayTool)>();

        /// <summary>
        /// Built once in the constructor from a connection that is closed right after, so it must
        /// not need the database later. PrimaryHeader reads through it.
        /// </summary>
        public ToolDisplayCache ToolDisplayCache { get; private set; }

        /// <summary>
        /// True if the tools list is empty and service connected and no device alert.
        /// </summary>
        public bool IsAllGood
        {
            get => mIsAllGood;
            set
            {
                mIsAllGood = value;
                OnPropertyChanged(nameof(IsAllGood));
            }
        }

        /// <summary>
        /// Number of tools/chemicals ready for pick up
        /// </summary>
        public int NumForPickUp
        {
            get => mNumForPickUp;
            set
            {
                mNumForPickUp = value;
                OnPropertyChanged(nameof(NumForPickUp));
            }
        }

        /// <summary>
        /// Number of tools/chemicals to be delivered
        /// </summary>
        public int NumForDelivery
        {
            get => mNumForDelivery;
            set
            {
                mNumForDelivery = value;
                OnPropertyChanged(nameof(NumForDelivery));
            }
        }

        public override string PrimaryHeader => ToolDisplayCache.PrimaryHeaderGetter();

        public DeviceStatusVM DeviceStatus { get; }

        #endregion

        #region Constructor/Disposer

        /// <summary>
        /// The VM constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="toolListUpdatedCallback"></param>
        public ToolKioskToolListViewVM(IDeviceInfo info, Action<bool> toolListUpdatedCallback) : base(info, info.DeviceLocation.Id)
        {
            mDeviceInfo = info;
            mToolListUpdatedCallback = toolListUpdatedCallback;

            using (var connection = ToolControlDatabase.DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                ToolDisplayCache = new ToolDisplayCache(connection, info.UserDefinedFieldCache);
            }

            DeviceStatus = new DeviceStatusVM(mDeviceInfo, () => true, ConditionLocations.ToolKioskToolListViewDeviceStatus, () => Refresh(false));

            // Both handlers run on a background thread, so Refresh is called off the UI thread
            // from here.
            mDeviceInfo.EventManager.GetEvent <ServiceConnectionStatusUpdatedEvent>().Subscribe(OnServiceConnectionStatusUpdated, ThreadOption.BackgroundThread, true);
            mDeviceInfo.EventManager.GetEvent<TipProcessTransitionEvent>().Subscribe(OnTipProcessTransition, ThreadOption.BackgroundThread, true);
        }

        /// <summary>
        /// Upon service re-connection
        /// </summary>
        /// <param name="isConnected"></param>
        private void OnServiceConnectionStatusUpdated(bool isConnected)
        {
            if (isConnected)
            {
                // A reconnect forces a full rebuild because the list comes from the service.
                Refresh(true);
            }
        }

        ///<inheritdoc/>
        protected override void RefreshSpecialHandler(bool listRebuilt)
        {
            // Uses "== false" so a null DeviceStatus makes IsAllGood false rather than throwing.
            // All clear needs no alert and no items waiting.
            IsAllGood = DeviceStatus?.IsDeviceStatusAlerted == false && ToolsInProgress?.Count == 0;
            if (listRebuilt)
            {
                // Counts change only when the list was rebuilt. An item with no destination
                // employee counts as a pickup and any other as a delivery, so the two counts
                // always add up to the list size. For example, 5 items with 2 destinations set
                // give 3 pickups and 2 deliveries.
                NumForPickUp = ToolsInProgress.Where(x => x.Item1.DestEmpId == null).Count();
                NumForDelivery = ToolsInProgress.Where(x => x.Item1.DestEmpId != null).Count();
            }
            // The callback runs after the flags and counts are set, so the receiver sees current
            // values.
            mToolListUpdatedCallback?.Invoke(listRebuilt);

            base.RefreshSpecialHandler(listRebuilt);
        }

        /// <summary>
        /// Upon tip process transition
        /// </summary>
        /// <param name="isComplete"></param>
        private void OnTipProcessTransition(bool isComplete)
        {
            //Tip process complete so refresh the tool list.
            if (isComplete)
            {
                Refresh(true);
            }
        }

        ///<inheritdoc/>
        protected override void BuildToolsList(int filteredLocationId)
        {
            // With no device info there is nothing to query, so the list is left empty.
            if (mDeviceInfo == null)
            {
                Tools.Clear();
                return;
            }

            var wcf = mInfo.ServiceInterface;
            if (wcf == null) throw new ToolControlException(new ConditionInfo(ConditionCodes.ToolControlDevice_K_D_I_U_UC_TCTLVM_WS_Uninitialized_1,
                ConditionLocations.KioskDiagnosticsWindow_ToolControlDevice_Hardware_ToolKiosk_Diagnostics_KioskDiagnosticsVM, GUIStrings.ServiceConnectionRequired), null);

            Tools.Clear();

            // Items without a compartment are dropped. A null tool display means the entry is a
            // personal tool, so it is shown from Item3 instead.
            ToolsInProgress = wcf.ToolsInProcessWithToolFilterByLocationId(mDeviceInfo.DeviceLocation.Id)
                .Where(x => (x.Item1.Compartment != null))
                .Select(x => (x.Item1,
                    x.Item2 == null ? (IDropOffToolDisplay)new ToolControlGUI.PersonalTools.DropOffPersonalTool(x.Item3, ToolDisplayCache, x.Item1?.Compartment)
                        : ToolDisplayFactory.CreateDropOffToolDisplay(x.Item2, ToolDisplayCache, x.Item1?.Compartment))).ToList();

            // [Tools] - all tools/chemicals which are in process
            Tools.AddRange(ToolsInProgress.Select(x => x.Item2).ToList());
        }

        ///<inheritdoc/>
        public override void Dispose()
        {
            base.Dispose();
            DeviceStatus?.Dispose();
            // Unsubscribing must match the constructor subscriptions, or this instance would keep
            // getting events after disposal.
            mDeviceInfo.EventManager.GetEvent<ServiceConnectionStatusUpdatedEvent>().Unsubscribe(OnServiceConnectionStatusUpdated);
            mDeviceInfo.EventManager.GetEvent<TipProcessTransitionEvent>().Unsubscribe(OnTipProcessTransition);
        }

        #endregion
    }
}
