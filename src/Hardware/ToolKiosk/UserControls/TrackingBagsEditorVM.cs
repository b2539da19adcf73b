using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.InProcess;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// The kiosk's tracking bags: the bags waiting at the kiosk to be picked up, with their tools
    /// and compartments, as the service has them. A user who may manage tracking bags can also
    /// scan (or, with a keyboard-only card scanner, type) a tracking tag to check that the service
    /// knows it and no bag in use has it. The overlay shows itself when made.
    /// </summary>
    public class TrackingBagsEditorVM : AbstractStandardDeviceOverlayVM, IToolGridDevice
    {
        private const int TAG_SCAN_TIMEOUT_MSECS = 30000;

        private readonly IDeviceInfo mInfo;
        private readonly ToolDisplayCache mCache;
        private readonly bool mAllowKeypadEntry;
        private string mLastTagCheck;

        //-----------------------------------------------------------------------------------------
        public TrackingBagsEditorVM(IDeviceInfo info, bool canManageTrackingBags, WcfServiceParameters serviceParameters, ToolDisplayCache cache)
            : base(GUIStrings.TrackingBags, info)
        {
            mInfo = info;
            mCache = cache;
            CanManageTrackingBags = canManageTrackingBags;
            mAllowKeypadEntry = serviceParameters?.CardScannerConfig == CardScannerConfig.KeyboardOnly;

            RefreshCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_TrackingBagEditorCommand, HandlerType.Ui)
            {
                CanExecuteDelegate = x => !IsFinished,
                ExecuteDelegate = x => LoadBags()
            };
            CheckTagCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.DeviceKioskUserCtrl_TrackingBagEditorCommand, HandlerType.Ui)
            {
                CanExecuteDelegate = x => !IsFinished && CanManageTrackingBags,
                ExecuteDelegate = x => CheckTagCommandExecute()
            };

            Launch();
        }

        //-----------------------------------------------------------------------------------------
        public ObservableCollectionRange<ToolDisplayBag> Bags { get; } = new ObservableCollectionRange<ToolDisplayBag>();

        public bool CanManageTrackingBags { get; }

        public ICommand RefreshCommand { get; }

        public ICommand CheckTagCommand { get; }

        /// <summary>The grid's first column is the bag's compartments.</summary>
        public string PrimaryHeader => GUIStrings.Door;

        /// <summary>"tools / bags Tracking bags".</summary>
        public string Summary => $"{Bags.Sum(b => b.NumberOfToolsInBag)} / {Bags.Count} {GUIStrings.TrackingBags}";

        /// <summary>The result of the last tag check ("Tag: X Valid"), empty before any.</summary>
        public string LastTagCheck
        {
            get => mLastTagCheck ?? string.Empty;
            private set { mLastTagCheck = value; OnPropertyChanged(); }
        }

        //-----------------------------------------------------------------------------------------
        public override void Activate()
        {
            base.Activate();
            LoadBags();
        }

        //-----------------------------------------------------------------------------------------
        /// <summary>Reads the bags from the service in the background, ordered by their first compartment.</summary>
        private void LoadBags()
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.DeviceKioskUserCtrl_TrackingBagEditorCommand, mInfo, () =>
            {
                var bags = ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.DeviceKioskUserCtrl_TrackingBagEditorCommand,
                    () => mInfo.ServiceInterface.TrackingBagPickupListGet()) ?? new List<WcfTrackingBag>();
                var displays = bags
                    .OrderBy(b => b.ToolsInProcess?.Where(t => t.Compartment.HasValue).Select(t => t.Compartment).DefaultIfEmpty().Min())
                    .Select(b => new ToolDisplayBag(b))
                    .ToList();
                Log.Write($"{displays.Count} tracking bags at the kiosk");
                ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
                {
                    Bags.Clear();
                    Bags.AddRange(displays);
                });
                OnPropertyChanged(nameof(Summary));
            });
        }

        //-----------------------------------------------------------------------------------------
        private void CheckTagCommandExecute()
        {
            new UserScanRequestVM(GUIStrings.ScanTag, OnTagScanned, mInfo, TAG_SCAN_TIMEOUT_MSECS, mAllowKeypadEntry).Launch();
        }

        private void OnTagScanned(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                Log.Write("Tracking tag check: no tag scanned");
                return;
            }

            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.DeviceKioskUserCtrl_TrackingBagEditorCommand, mInfo, () =>
            {
                var result = ServiceOperationWrapper.TryServiceOp(mInfo, ConditionLocations.DeviceKioskUserCtrl_TrackingBagEditorCommand,
                    () => mInfo.ServiceInterface.ValidateAvailableTag(tag.Trim()));
                var valid = result.Condition == ConditionCodes.Success;
                Log.Write($"Tracking tag {tag} check: {result.Condition}");
                LastTagCheck = $"{GUIStrings.Tag}: {tag.Trim()} {(valid ? GUIStrings.Valid : GUIStrings.Invalid)}";
                new MessageOverlayVM(LastTagCheck, mInfo).Launch();
            });
        }
    }
}
