/*
 * Simulates one battery for a view by wrapping a WcfBattery and exposing commands that insert or
 * remove it, step its charge by ten percent and swap in an invalid copy. UpdateStatus derives the
 * battery state from the AC flag and the charge. The public UpdateChargeLevel moves the charge one
 * percent per call in the direction that state gives. AcStatusChanged reruns UpdateStatus whenever
 * the AC flag changes. Error mode replaces Battery with a clone whose fields are zeroed and keeps
 * the original in mNonErrorBattery so it can be put back.
 */
using System;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.BatteryStatus
{
    /// <summary>A simulator for a battery on the system, can alter power source, charge level and show error states</summary>
    public class BatterySimulatorVM : Common.NotifyPropertyChangedBase
    {
        /// <summary>Info representation of the battery being simulated</summary>
        public WcfBattery Battery { get; private set; }
        /// <summary>
        /// Decides in UpdateStatus whether an inserted battery is CHARGING or INSERTED (AC present)
        /// or DISCHARGING (no AC).
        /// </summary>
        private bool mAcPluggedIn;
        private bool mIsError;

        public ICommand ToggleInsertedCommand { get; }
        public ICommand IncreaseChargeCommand { get; }
        public ICommand DecreaseChargeCommand { get; }
        public ICommand ToggleErrorCommand { get; }

        /// <summary>
        /// Step applied by each public UpdateChargeLevel call while charging or discharging.
        /// </summary>
        private const int PERCENT_DELTA_AT_UPDATE = 1;
        /// <summary>
        /// Step for the manual increase and decrease commands; the private overload clamps the
        /// result, so 95 plus 10 gives 100.
        /// </summary>
        private const int MANUAL_CHARGE_UPDATE_PERCENTAGE = 10;

        public BatterySimulatorVM(IDisplayManagerInfo info, WcfBattery battery, bool acPluggedIn)
        {
            Battery = battery;
            mAcPluggedIn = acPluggedIn;
            // Insert/remove is always executable, even in error mode.
            ToggleInsertedCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.TOOL, HandlerType.LIST_ADD) {
                CanExecuteDelegate = x => true ,
                ExecuteDelegate = x => ToggleInsertedCommandExecute()
            };
            // Both charge commands are disabled while IsError is true.
            IncreaseChargeCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.BATTERY, HandlerType.LIST_ADD)
            {
                CanExecuteDelegate = x => !IsError,
                ExecuteDelegate = x => IncreaseChargeCommandExecute()
            };
            DecreaseChargeCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.TOOL_HOLDER, HandlerType.LIST_ADD)
            {
                CanExecuteDelegate = x => !IsError,
                ExecuteDelegate = x => DecreaseChargeCommandExecute()
            };
            // The error toggle needs a battery whose state is not N_A.
            ToggleErrorCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.TOOL_HOLDER_1, HandlerType.LIST_ADD)
            {
                CanExecuteDelegate = x => IsInserted,
                ExecuteDelegate = x => ToggleErrorCommandExecute()
            };
        }
        /// <summary>Percentage of capacity</summary>
        public int ChargePercentage { get { return Battery.ChargePercentage; } }

        /// <summary>Is the battery physically inserted into the tool</summary>
        public bool IsInserted { get { return Battery.BatteryState != BatteryState.N_A; } }

        /// <summary>Is the battery simulating an error state, reporting invalid battery data</summary>
        public bool IsError
        {
            get { return mIsError; }
            set
            {
                // PropertyChanged is raised only on a real change, so setting the same value twice
                // notifies once.
                if (mIsError != value)
                {
                    mIsError = value;
                    OnPropertyChanged(nameof(IsError));
                }
            }
        }

        /// <summary>Gets a short string representation of this battery's id, to use in name or descriptions</summary>
        public String Id
        {
            get
            {
                // A battery in the UPS slot reports "UPS" instead of its slot number.
                if (Battery.UpsSlot)
                {
                    return "UPS";
                }
                else
                {
                    return Battery.Slot.ToString();
                }
            }
        }

        // Stores the last non-error battery to be restored on cancel
        private WcfBattery mNonErrorBattery;

        public void AcStatusChanged(bool acPluggedIn)
        {
            // A repeated report of the same AC state is ignored; a change reruns UpdateStatus at
            // once, so the state is right before the next charge step.
            if (acPluggedIn != mAcPluggedIn)
            {
                mAcPluggedIn = acPluggedIn;
                UpdateStatus();
            }
        }
        /// <summary>Update charge levels based on charge status</summary>
        public void UpdateChargeLevel()
        {
            // State is refreshed first so the step follows the current AC flag: with AC at 99
            // percent the state is CHARGING and the charge goes to 100, and at 100 percent it
            // becomes INSERTED and nothing changes.
            UpdateStatus();
            if (Battery.BatteryState == BatteryState.CHARGING)
            {
                UpdateChargeLevel(Battery.ChargePercentage + PERCENT_DELTA_AT_UPDATE);
            }
            else if (Battery.BatteryState == BatteryState.DISCHARGING)
            {
                // At 0 percent this asks for -1, which the private overload clamps back to 0.
                UpdateChargeLevel(Battery.ChargePercentage - PERCENT_DELTA_AT_UPDATE);
            }
        }

        /// <summary>Change the charge level to specified level with bounds checking</summary>
        private void UpdateChargeLevel(int targetChargePercent)
        {
            // Keeps the target within 0 to 100 before it is turned into a level.
            if (targetChargePercent < 0)
            {
                targetChargePercent = 0;
            }
            if (targetChargePercent > 100)
            {
                targetChargePercent = 100;
            }

            // The level is stored in capacity units and truncated: capacity 2999 at 33 percent
            // gives 989.67, stored as 989.
            Battery.ChargeLevel = (int)(Battery.ChargeCapacity * (targetChargePercent / 100.0));
            OnPropertyChanged(nameof(ChargePercentage));
        }
        private void UpdateStatus()
        {
            // A removed battery (N_A) keeps N_A; only an inserted battery gets a new state.
            if (Battery.BatteryState != BatteryState.N_A)
            {
                if (mAcPluggedIn)
                {
                    // A full battery on AC becomes INSERTED, which makes UpdateChargeLevel stop
                    // stepping.
                    if (ChargePercentage < 100)
                    {
                        Battery.BatteryState = BatteryState.CHARGING;
                    }
                    else
                    {
                        Battery.BatteryState = BatteryState.INSERTED;
                    }
                }
                else
                {
                    // Without AC the battery discharges at any charge level.
                    Battery.BatteryState = BatteryState.DISCHARGING;
                }
            }
        }
        /// <summary>Toggle whether the battery is inserted</summary>
        private void ToggleInsertedCommandExecute()
        {
            // The state is set to INSERTED first so that UpdateStatus passes its N_A check and can
            // pick CHARGING or DISCHARGING.
            if (Battery.BatteryState == BatteryState.N_A)
            {
                Battery.BatteryState = BatteryState.INSERTED;
                UpdateStatus();
            }
            else
            {
                Battery.BatteryState = BatteryState.N_A;
            }
            // Only IsInserted is announced; the charge values stay as they were.
            OnPropertyChanged(nameof(IsInserted));
        }

        private void IncreaseChargeCommandExecute()
        {
            UpdateChargeLevel(ChargePercentage + MANUAL_CHARGE_UPDATE_PERCENTAGE);
        }
        private void DecreaseChargeCommandExecute()
        {
            UpdateChargeLevel(ChargePercentage - MANUAL_CHARGE_UPDATE_PERCENTAGE);
        }

        /// <summary>Toggles a battery being inserted, but bad</summary>
        private void ToggleErrorCommandExecute()
        {
            // Swaps Battery between the stored original and a corrupted clone.
            if (IsError)
            {
                // Re-enable non-error battery
                Battery = mNonErrorBattery;
            }
            else
            {
                // Store non error battery
                mNonErrorBattery = Battery;

                // Create a clone but make fields invalid
                Battery = Battery.Clone();
                // Fields are overwritten on the object returned by Clone, while the reference kept
                // in mNonErrorBattery is not touched by these writes.
                Battery.SerialNumber = null;
                Battery.ChargeLevel = 0;
                Battery.ChargeCapacity = 0;
                Battery.LastUpdatedTime = DateTime.MinValue;
                Battery.ManufacturingDate = DateTime.MinValue;
                Battery.TemperatureDegF = 0;
            }
            // The flag flips after the swap, so CanExecute of the charge commands sees the new
            // mode. UpdateStatus then runs on whichever battery is now current.
            IsError = !IsError;

            // After toggling back to non-error set its status again
            UpdateStatus();
        }
    }
}
