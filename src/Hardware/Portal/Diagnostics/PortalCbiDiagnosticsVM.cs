/*
 * Backs a diagnostics page for the portal control board. Its commands send door-unlock, LCD-text
 * and switch-poll requests to the door control interface and collect any failures in a shared
 * Results log. Hardware events arrive independently: numpad input and user scans append lines to
 * Results, and switch reports rewrite the SwitchStates summary. The constructor subscribes to the
 * numpad, switch and user-scan sources. Dispose detaches them, turns off camera debug image output
 * and switches board auto-polling back on.
 */
using Common;
using ToolControlDevice.Hardware.PortalControlBoard;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using System;
using System.Windows.Input;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Portal.Diagnostics
{
    public class PortalCbiDiagnosticsVM : NotifyPropertyChangedBase
    {
        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// When this is null the constructor makes no hardware subscriptions, the door commands
        /// only report that the interface is unavailable, and AutoPollEnabled reads false.
        /// </summary>
        private readonly PortalHardware mPortalHardware;

        private string mResults;
        private bool mEchoHide;
        /// <summary>
        /// These four settings are passed unchanged to SetLcdTextCommand. By default the display is
        /// cleared and the numpad enabled until the user unchecks them.
        /// </summary>
        private bool mClearDisplay = true;
        private bool mEnableNumPad = true;
        /// <summary>
        /// The text fields start empty rather than null, so bound controls show blank text.
        /// </summary>
        private String mLcdText = "";
        private String mSwitchStates = "";

        public PortalCbiDiagnosticsVM(IDeviceInfo deviceInfo, PortalHardware portalHardware)
        {
            mDeviceInfo = deviceInfo;
            mPortalHardware = portalHardware;

            // Every command here is always enabled. The unlock, LCD and poll handlers check for a
            // missing door control interface when they run and log it rather than being disabled.
            UnlockDoorCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.Hardware_Portal_Diagnostics_CbiPage_UnlockDoorCommand, HandlerType.OPERATOR_RETRY_ABORT_CANCEL)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => UnlockDoorCommandExecute()
            };
            SetLcdTextCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.Hardware_Portal_Diagnostics_CbiPage_SetLcdTextCommand, HandlerType.OPERATOR_RETRY_ABORT_CANCEL)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => SetLcdTextCommandExecute()
            };
            PollSwitchesCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.Hardware_Portal_Diagnostics_CbiPage_PollSwitchesCommand, HandlerType.OPERATOR_RETRY_ABORT_CANCEL)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => PollSwitchesCommandExecute()
            };
            ClearResultsCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.Hardware_Portal_Diagnostics_CbiPage_ClearResultsCommand, HandlerType.OPERATOR_RETRY_ABORT_CANCEL)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => Results = string.Empty
            };
            // Toggling goes through AutoPollEnabled, which writes straight to the portal hardware,
            // so the flag's state lives there and not in this view model.
            ToggleAutoPollCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.Hardware_Portal_Diagnostics_CbiPage_ToggleAutoPollCommand, HandlerType.OPERATOR_RETRY_ABORT_CANCEL)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => AutoPollEnabled = !AutoPollEnabled
            };

            if (mPortalHardware != null)
            {
                if (mPortalHardware.HardwareLayer.NumPadInputInterface != null)
                {
                    mPortalHardware.HardwareLayer.NumPadInputInterface.NumPadInputEvent += OnControlBoardNumPadDataReported;
                }
                if (mPortalHardware.HardwareLayer.SwitchReadInterface != null)
                {
                    mPortalHardware.HardwareLayer.SwitchReadInterface.SwitchStatesReportedEvent += OnSwitchStatesReported;
                }
                
            }

            if (mPortalHardware?.HardwareLayer?.DoorControlInterface == null)
            {
                // Results starts null; += on a null string concatenates it as empty, so this
                // message becomes the whole log.
                Results += "Door control interface not available\n";
            }

            // Scan handling runs on a background thread. The third argument keeps a strong
            // reference to the handler, so the subscription lasts until Dispose unsubscribes it.
            mDeviceInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceivedEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
        }

        /// <summary>
        /// Auto polling is forced back on whatever the toggle was last set to, and camera debug
        /// output is switched off even though this page never enables it.
        /// </summary>
        public void Dispose()
        {
            if (mPortalHardware != null)
            {
                if (mPortalHardware.HardwareLayer.NumPadInputInterface != null)
                {
                    mPortalHardware.HardwareLayer.NumPadInputInterface.NumPadInputEvent -= OnControlBoardNumPadDataReported;
                }
                if (mPortalHardware.HardwareLayer.SwitchReadInterface != null)
                {
                    mPortalHardware.HardwareLayer.SwitchReadInterface.SwitchStatesReportedEvent -= OnSwitchStatesReported;
                }
                if (mPortalHardware.HardwareLayer.SecurityCameraInterface != null)
                {
                    mPortalHardware.HardwareLayer.SecurityCameraInterface.DebugImageOutEnabled = false;
                }
                mPortalHardware.AutoPollControlBoardIsEnabled = true;
            }
            mDeviceInfo.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceivedEvent);
        }

        private void OnUserScanReceivedEvent(UserScanData scan)
        {
            // Each scan goes both to the on-screen log and to the application log, using the same
            // LogInfo text.
            Results += $"{scan.LogInfo()}\n";
            Log.Write(scan.LogInfo());
        }

        private void OnSwitchStatesReported(PortalSwitchStates state)
        {
            // An open door with an unbroken beam gives "Door:OPEN Beam:Ok"; a closed door with a
            // broken beam gives "Door:CLOSED Beam:Blocked".
            SwitchStates = $"Door:{(state.FrontDoorSwitchIsOpen?"OPEN":"CLOSED")}" +
                           $" Beam:{(state.LightBeamSwitchIsBroken ? "Blocked" : "Ok")}";
        }

        private void OnControlBoardNumPadDataReported(String data)
        {
            // Each numpad report becomes one line in Results, in the order it arrives.
            Results += $"{data}\n";
        }

        public ICommand ClearResultsCommand { get; }

        public String Results
        {
            get { return mResults; }
            set
            {
                mResults = value;
                OnPropertyChanged(nameof(Results));
            }
        }

        public ICommand PollSwitchesCommand { get; }
        /// <summary>
        /// Only a failure comes back through the callback; switch states are shown by
        /// OnSwitchStatesReported when SwitchStatesReportedEvent fires.
        /// </summary>
        private void PollSwitchesCommandExecute()
        {
            if (mPortalHardware?.HardwareLayer?.DoorControlInterface != null)
            {
                mPortalHardware.HardwareLayer.DoorControlInterface.SendCommandToDevice(
                    new GetSwitchStatesCommand(StandardCommandCompleteCallback));
            }
            else
            {
                Log.Write("Door control interface not available");
                Results += "Door control interface not available\n";
            }
        }

        public ICommand SetLcdTextCommand { get; }
        /// <summary>
        /// Reads the current bound values of LcdText, ClearDisplay, EnableNumPad and EchoHide at
        /// click time and sends them as one command.
        /// </summary>
        private void SetLcdTextCommandExecute()
        {

            if (mPortalHardware?.HardwareLayer?.DoorControlInterface != null)
            {
                mPortalHardware.HardwareLayer.DoorControlInterface.SendCommandToDevice(
                    new SetLcdTextCommand(LcdText, ClearDisplay, EnableNumPad, EchoHide, StandardCommandCompleteCallback));
            }
            else
            {
                Log.Write("Door control interface not available");
                Results += "Door control interface not available\n";
            }
        }

        public Boolean ClearDisplay
        {
            get { return mClearDisplay; }
            set
            {
                mClearDisplay = value;
                OnPropertyChanged(nameof(ClearDisplay));
            }
        }

        public Boolean EnableNumPad
        {
            get { return mEnableNumPad; }
            set
            {
                mEnableNumPad = value;
                OnPropertyChanged(nameof(EnableNumPad));
            }
        }

        public bool EchoHide
        {
            get { return mEchoHide; }
            set
            {
                mEchoHide = value;
                OnPropertyChanged(nameof(EchoHide));
            }
        }

        public String LcdText
        {
            get { return mLcdText; }
            set
            {
                mLcdText = value;
                OnPropertyChanged(nameof(LcdText));
            }
        }


        public ICommand ToggleAutoPollCommand { get; }

        public bool AutoPollEnabled
        {
            // There is no backing field; without hardware the getter reads false.
            get { return mPortalHardware?.AutoPollControlBoardIsEnabled ?? false; }
            set
            {
                if (mPortalHardware != null)
                {
                    mPortalHardware.AutoPollControlBoardIsEnabled = value;
                }
                // Notification is raised even when the value could not be stored, so a bound
                // toggle then reads false again.
                OnPropertyChanged(nameof(AutoPollEnabled));
            }
        }

        public ICommand UnlockDoorCommand { get; }
        private void UnlockDoorCommandExecute()
        {
            if (mPortalHardware?.HardwareLayer?.DoorControlInterface != null)
            {
                mPortalHardware.HardwareLayer.DoorControlInterface.SendCommandToDevice(
                    new OpenDoorLockCommand(StandardCommandCompleteCallback));
            }
            else
            {
                Log.Write("Door control interface not available");
                Results += "Door control interface not available\n";
            }
        }

        private void StandardCommandCompleteCallback(ConditionInfo result)
        {
            // A completion with condition NONE adds nothing, so a click that leaves Results
            // unchanged means the command reported no error.
            if (result.Condition != ConditionCodes.NONE)
            {
                Results += $"{result.DevInfo()}\n";
            }
        }

        public String SwitchStates
        {
            get { return mSwitchStates; }
            set
            {
                mSwitchStates = value;
                OnPropertyChanged(nameof(SwitchStates));
            }
        }

    }
}
