/*
 * Provides three overlay view models for an FX locker. FxUserErrorReportingVM holds a cancel
 * reason the user picks from a list dialog, hands it out on request and maps cancel reasons to
 * condition codes. ItemHighlighterVM shows the locker layout with chosen doors selected and
 * exposes Cancel and Diagnostics commands that are enabled only when their actions are set.
 * FxDoorPickerVM shows the same layout and reports the one door the user taps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class FxUserErrorReportingVM
    {
        private readonly IDeviceInfo mDeviceInfo;
        private AbstractOverlayVM mUserDialogVM;
        private readonly List<FxDoorOperationCancelReasons> mSelectableErrors;

        /// <summary>
        /// Stays None until the user picks an entry; a later pick overwrites an unread one.
        /// </summary>
        public FxDoorOperationCancelReasons UserError { get; set; } = FxDoorOperationCancelReasons.None;

        public FxUserErrorReportingVM(IDeviceInfo deviceInfo, List<FxDoorOperationCancelReasons> selectableErrors)
        {
            mDeviceInfo = deviceInfo;
            mSelectableErrors = selectableErrors;
        }

        /// <summary>
        /// Returns the current reason, and with clearError true also resets it to None. A reader
        /// that always clears, as DoorMonitor does, therefore sees each pick once.
        /// </summary>
        public FxDoorOperationCancelReasons GetUserReportedError(bool clearError = false)
        {
            FxDoorOperationCancelReasons userError = UserError;
            if(clearError)
            {
                UserError = FxDoorOperationCancelReasons.None;
            }
            return userError;
        }

        /// <summary>
        /// Clear the user cancel error
        /// </summary>
        public void Cancel()
        {
            // Closes any open selection dialog before dropping the reference, then discards any
            // unread pick.
            mUserDialogVM?.HardCancel();
            mUserDialogVM = null;
            UserError = FxDoorOperationCancelReasons.None;
        }

        public void ShowUserErrorReportingOptions()
        {
            // Only one selection dialog is open at a time; a previous one is closed first.
            mUserDialogVM?.HardCancel();

            var toolTypeConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(FxDoorOperationCancelReasons));
            // Each entry carries the enum value as its integer Id, which OnUserErrorSelected casts
            // back. The text comes from the enum's type converter in the current UI culture.
            var selectableErrors = mSelectableErrors.Select(se => new SelectableScreenObject((int)se, toolTypeConverter.ConvertToString(null, System.Globalization.CultureInfo.CurrentUICulture, se))).ToList();

            // OnUserErrorSelected only stores the choice and notifies nothing, so the monitor sees
            // it on its next poll.
            mUserDialogVM = new MultiItemSelectVM(mDeviceInfo, GUIStrings.SelectOptionPrompt, selectableErrors, OnUserErrorSelected);
            mUserDialogVM.Launch();
        }

        /// <summary>
        /// Several reasons, None and AllDoorsClosed among them, map to ConditionCodes.None, so
        /// callers cannot tell them apart afterwards. A reason not listed here throws
        /// NotImplementedException.
        /// </summary>
        public static ConditionCodes ConvertFxDoorOperationCancelReasonToConditionCode(FxDoorOperationCancelReasons reason)
        {
            switch (reason)
            {
                case FxDoorOperationCancelReasons.None:
                case FxDoorOperationCancelReasons.AllDoorsClosed:
                case FxDoorOperationCancelReasons.OperatorError:
                case FxDoorOperationCancelReasons.EquipmentTimeout:
                case FxDoorOperationCancelReasons.TcmError:
                case FxDoorOperationCancelReasons.Cabinet:
                case FxDoorOperationCancelReasons.Limits:           return ConditionCodes.None;
                case FxDoorOperationCancelReasons.Equipment:        return ConditionCodes.ToolControlSwallowedTool;
                case FxDoorOperationCancelReasons.Button1:          return ConditionCodes.ErrorButton1;
                case FxDoorOperationCancelReasons.Cancel:           return ConditionCodes.Cancel;
                case FxDoorOperationCancelReasons.UserCanceled:     return ConditionCodes.UserCanceled;
                case FxDoorOperationCancelReasons.Button2:          return ConditionCodes.ErrorButton2;
                case FxDoorOperationCancelReasons.Button3:          return ConditionCodes.ErrorButton3;
                case FxDoorOperationCancelReasons.Button4:          return ConditionCodes.ErrorButton4;
                case FxDoorOperationCancelReasons.DoorFail:         return ConditionCodes.ToolControlDoorNotOpening;
                case FxDoorOperationCancelReasons.MaintenanceError: return ConditionCodes.MaintenanceRequired;
                case FxDoorOperationCancelReasons.DoorClosedTooQuickly: return ConditionCodes.DoorClosedTooQuickly;
                case FxDoorOperationCancelReasons.Door_Open_User_Cancel: return ConditionCodes.Drawer_Request;
                case FxDoorOperationCancelReasons.Timeout_No_Door_Open: return ConditionCodes.Tool_Not_Dropped;
                case FxDoorOperationCancelReasons.Timeout_Door_Closed: return ConditionCodes.Tags_Not_Scanned;
                case FxDoorOperationCancelReasons.ClosingDoorTimeout:
                case FxDoorOperationCancelReasons.TimedOutWaitingForUserToCloseDoor: return ConditionCodes.ErrorDoorOpenTimeout;
                case FxDoorOperationCancelReasons.OpeningDoorTimeout: return ConditionCodes.DidNotOpenInTime;
                case FxDoorOperationCancelReasons.Timeout:          return ConditionCodes.TimedOut;
                case FxDoorOperationCancelReasons.WrongDoorOpened:
                case FxDoorOperationCancelReasons.DoorOpenedWithoutUser: return ConditionCodes.UnexpectedDoorOpen;
                case FxDoorOperationCancelReasons.DoorConflicted:   return ConditionCodes.ErrorHardwareLocationBusy;
                case FxDoorOperationCancelReasons.Faulted_Door:
                case FxDoorOperationCancelReasons.Latch_Failure:    return ConditionCodes.HardwareFailure;
                default: throw new NotImplementedException(reason.ToString());
            }
        }

        private void OnUserErrorSelected(List<IScreenObject> responseList)
        {
            // A null or empty response leaves the current error unchanged. Only the first item is
            // used when several are returned.
            if (responseList?.Count > 0)
            {
                UserError = (FxDoorOperationCancelReasons)responseList.First().Id;
            }
        }
    }

    /// <summary>
    /// Shows the configured locker layout with the given doors marked selected, under an
    /// instruction message that can be spoken. DoorMonitor hard-cancels it when monitoring stops.
    /// </summary>
    public class ItemHighlighterVM : AbstractStandardDeviceOverlayVM,
                                     ToolControlGUI.Shared.IStandardOverlay
    {
        private readonly FxLockerVM mLockerVM;

        private readonly Action mDiagnosticsCallback;
        private Action mCancelledCallback;
        public ItemHighlighterVM(IDeviceInfo info, List<int> highlightedDoorAddresses, string userInstructions, bool speakUserInstructions = false,
                                 List<LegendItem> legendItems = null, Action diagnosticsCallback = null)
            : base(userInstructions, info, speakUserInstructions: speakUserInstructions)
        {
            mDiagnosticsCallback = diagnosticsCallback;
            mLockerVM = new FxLockerVM(info, info.DeviceParameters?.ToolReturnSetup?.ModuleItems, false, null, legendItems);
            // Items without a wrapped item cannot be marked and are skipped; addresses with no
            // matching item are ignored.
            foreach(var item in mLockerVM.Items.Where(item => item.WrappedItem != null && highlightedDoorAddresses.Contains(item.Address)))
            {
                item.WrappedItem.IsSelected = true;
            }
        }

        public object ContentVM => mLockerVM;

        public bool IsHorizontallyMaximized => true;

        public void SetDoorBackgroundBrush(int address, Brush brush)
        {
            mLockerVM.SetDoorBackgroundBrush(address, brush);
        }

        public Action CancelledCallback
        {
            get => mCancelledCallback;
            // Refreshing CanExecute makes the Cancel button enable or disable as soon as an action
            // is set or cleared.
            set
            {
                mCancelledCallback = value;
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>
        /// Cancel is offered only when an action is set, so with the default null the user has no
        /// cancel command.
        /// </summary>
        protected override bool CancelCommandCanExecute() => CancelledCallback != null;

        protected override void CancelCommandExecute()
        {
            // The caller's action runs before the base cancel handling.
            CancelledCallback?.Invoke();
            base.CancelCommandExecute();
        }

        /// <summary>
        /// Diagnostics is available only when a callback was passed to the constructor.
        /// </summary>
        protected override bool DiagnosticsCommandCanExecute() => mDiagnosticsCallback != null;

        protected override void DiagnosticsCommandExecute()
        {
            mDiagnosticsCallback?.Invoke();
        }
    }

    /// <summary>
    /// A VM for displaying a FX locker that allows the user to select a single door.
    /// </summary>
    public class FxDoorPickerVM : AbstractStandardDeviceOverlayVM,
                                  ToolControlGUI.Shared.IStandardOverlay
    {
        private readonly Action<int?> mDoorSelectedCallback;
        /// <summary>
        /// Checked again in OnDoorSelected, independent of how the locker view treats these
        /// addresses.
        /// </summary>
        private readonly List<int> mNotSelectableAddresses;
        private readonly FxLockerVM mLockerVM;
        private int? mSelectedDoorAddress;

        public FxDoorPickerVM(IDeviceInfo info, Action<int?> doorSelectedCallback, string userInstructions, bool speakUserInstructions = false, List<int> notSelectableAddresses = null,
                              List<FxModuleItem> lockerConfigurationOverride = null)
            : base(userInstructions, info, speakUserInstructions: speakUserInstructions)
        {
            mDoorSelectedCallback = doorSelectedCallback;
            mNotSelectableAddresses = notSelectableAddresses;
            // An explicit layout replaces the configured module items; the non-selectable
            // addresses are also passed to the locker view.
            mLockerVM = new FxLockerVM(info, lockerConfigurationOverride ?? info.DeviceParameters?.ToolReturnSetup?.ModuleItems, false, notSelectableAddresses, null)
            {
                SelectionEnabled = true
            };

            mLockerVM.DoorSelectedEvent += OnDoorSelected;
        }
        
        public object ContentVM => mLockerVM;
        
        public bool IsHorizontallyMaximized => true;

        private void OnDoorSelected(int selectedDoorAddress)
        {
            // Taps on non-selectable doors are ignored and keep the picker open.
            if(mNotSelectableAddresses != null && mNotSelectableAddresses.Contains(selectedDoorAddress))
            {
                return;
            }

            mSelectedDoorAddress = selectedDoorAddress;
            OnFinished();
        }

        protected override void OnFinished()
        {
            // Unsubscribing first stops further taps from selecting again. The callback gets null
            // if the picker finishes without a door having been chosen.
            mLockerVM.DoorSelectedEvent -= OnDoorSelected;

            mDoorSelectedCallback?.Invoke(mSelectedDoorAddress);
            base.OnFinished();
        }
    }
}
