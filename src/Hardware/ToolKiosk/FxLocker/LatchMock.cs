/*
 * Simulates a hardware latch in the locker grid so door behavior can be tried without a device.
 * The key, solenoid and jam flags each call UpdateDoorOpenState after they change. That method
 * opens the door when it is released and not jammed, and forces it shut when jammed. Manual
 * closing goes through CloseLatchCommand and is refused while the latch still holds the door
 * released. DoorOpenChanged fires only on real open/closed transitions.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Common;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class LatchMock : NotifyPropertyChangedBase, IFxLockerVmItem
    {
        private bool mIsKeyUnlocked;
        private bool mIsSolenoidEnergized;
        private bool mIsDoorOpen;
        private bool mIsDoorJammed;
        private string mDescription;

        private LedStatesDralaNix mLed1State = LedStatesDralaNix.Off;
        private LedStatesDralaNix mLed2State = LedStatesDralaNix.Off;

        /// <summary>
        /// Default address until FxLockerVM assigns the module address at creation.
        /// </summary>
        private int mAddress = 127;

        public LatchMock(IDisplayManagerInfo info)
        {
            // Offered only while the door is open; the IsDoorOpen setter may still refuse the
            // close.
            this.CloseLatchCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LatchMockCloseLatchCommand)
            {
                CanExecuteDelegate = x => this.IsDoorOpen,
                ExecuteDelegate = x => this.IsDoorOpen = false
            };
            this.ToggleLatchKeyStateCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LatchMockToggleKeyCommand)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.IsKeyUnlocked = !this.IsKeyUnlocked
            };
            this.ToggleJammedStateCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.LatchMockToggleJamCommand)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.IsDoorJammed = !this.IsDoorJammed
            };
        }

        public bool Addressable { get; } = true;

        public ICommand CloseLatchCommand { get; }

        public ICommand ToggleLatchKeyStateCommand { get; }

        public ICommand ToggleJammedStateCommand { get; }

        /// <summary>
        /// Raised with this latch only when IsDoorOpen actually changes value, not on repeated
        /// writes of the same value.
        /// </summary>
        public event Action<LatchMock> DoorOpenChanged;
        public bool IsKeyUnlocked
        {
            get { return this.mIsKeyUnlocked; }
            set
            {
                this.mIsKeyUnlocked = value;
                this.OnPropertyChanged("IsKeyUnlocked");
                this.UpdateDoorOpenState();
            }
        }

        public bool IsSolenoidEnergized
        {
            get { return this.mIsSolenoidEnergized; }
            set
            {
                this.mIsSolenoidEnergized = value;
                this.OnPropertyChanged("IsSolenoidEnergized");
                this.UpdateDoorOpenState();
            }
        }

        public bool IsDoorOpen
        {
            get { return this.mIsDoorOpen; }
            set
            {
                bool doorOpenChanged = false;
                // A write is refused only when it would close a door that is open, not jammed, and
                // still released by key or solenoid. For example, with the key unlocked a close
                // request is ignored, but after locking the key the same request closes the door.
                if (value || !this.mIsDoorOpen || this.mIsDoorJammed || !(this.IsKeyUnlocked || this.IsSolenoidEnergized))
                {
                    doorOpenChanged = value != this.mIsDoorOpen;
                    this.mIsDoorOpen = value;

                    if (doorOpenChanged)
                    {
                        this.DoorOpenChanged?.Invoke(this);
                    }
                }

                // Raised even when the write was refused, so a bound control snaps back to the
                // real state.
                this.OnPropertyChanged("IsDoorOpen");
            }
        }

        public bool IsDoorJammed
        {
            get { return this.mIsDoorJammed; }
            set
            {
                this.mIsDoorJammed = value;
                this.OnPropertyChanged("IsDoorJammed");
                this.UpdateDoorOpenState();
            }
        }

        public LedStatesDralaNix Led1State
        {
            get { return this.mLed1State; }
            set
            {
                this.mLed1State = value;
                this.OnPropertyChanged("Led1State");
            }
        }

        public LedStatesDralaNix Led2State
        {
            get { return this.mLed2State; }
            set
            {
                this.mLed2State = value;
                this.OnPropertyChanged("Led2State");
            }
        }

        public int Address
        {
            get { return this.mAddress; }
            set
            {
                this.mAddress = value;
                this.OnPropertyChanged("Address");
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification.
        /// </summary>
        public bool IsSelected { get; set; }

        public string Description
        {
            get { return this.mDescription; }
            set
            {
                this.mDescription = value;
                this.OnPropertyChanged("Description");
            }
        }

        private void UpdateDoorOpenState()
        {
            // First step: a closed door opens when either release source is active and nothing
            // jams it. This step never closes a door, so locking the key or de-energizing leaves
            // the door open until CloseLatchCommand runs.
            if (!this.IsDoorJammed)
            {
                if (this.IsSolenoidEnergized || this.IsKeyUnlocked)
                {
                    if (!this.IsDoorOpen)
                    {
                        this.IsDoorOpen = true;
                    }
                }
            }

            // Second step: a jam forces the door shut, and the setter accepts this close because
            // the jammed flag is set.
            if ((this.IsDoorJammed && this.IsDoorOpen))
            {
                this.IsDoorOpen = false;
            }
        }
    }
}
