/*
 * Lets the user pick a drawer layout whose slot heights must exactly fill a total slot count, by
 * default 14. The two standard presets each sum to 14. In the custom option, drawers are added or
 * removed one by one, and the total can be changed through a nested ToolboxHeightSelectorVM. Every
 * change goes through UpdateStatus, which recomputes the drawer count and remaining space and
 * whether Finish is allowed. The result goes to the callback as a list of slot heights, or as null
 * on cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;

using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    /// <summary>
    /// Inputs: current drawer slots. Output: updated drawer slots
    /// will limit the user to 14 slots of total slot space available for customizing the drawers
    /// Updates quantity, slot heights
    /// </summary>
    public class DrawerConfigurationSelectorVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>
        /// Both standard presets below sum to this value, 2+1+1+1+2+2+2+3 and 2+1+1+2+2+2+4, so
        /// choosing one fills the total exactly.
        /// </summary>
        private const int STANDARD_SLOT_TOTAL_HEIGHT = 14; // if extra drawers added, might need to change this
        /// <summary>
        /// Passed to ToolboxHeightSelectorVM as the highest total the user can pick.
        /// </summary>
        private const int MAXIMUM_SLOT_TOTAL_HEIGHT = 14;
        private int mTotalNumSlots;

        public int TotalNumSlots
        {
            get => mTotalNumSlots;
            // Also refreshes TotalNumSlotsString, so the status text follows every change of the
            // total.
            private set
            {
                mTotalNumSlots = value;
                OnPropertyChanged(nameof(TotalNumSlots));
                TotalNumSlotsString = FormatTotalNumSlotsStatusString();
            }
        }

        private string mTotalNumSlotsString;
        /// <summary>
        /// A total of 14 shows the localized "Default" text; any other value, such as 12, shows
        /// "&lt;Custom text&gt;: 12".
        /// </summary>
        string FormatTotalNumSlotsStatusString()
        {
            if (mTotalNumSlots == STANDARD_SLOT_TOTAL_HEIGHT)
            {
                return GUIStrings.Default;
            }

            return GUIStrings.Custom + ": " + TotalNumSlots;
        }

        public string TotalNumSlotsString
        {
            get => mTotalNumSlotsString;
            set
            {
                mTotalNumSlotsString = value;
                OnPropertyChanged(nameof(TotalNumSlotsString));
            }
        }
        
        private int mNumDrawers;

        public int NumDrawers
        {
            get => mNumDrawers;
            private set
            {
                mNumDrawers = value;
                OnPropertyChanged(nameof(NumDrawers));
            }
        }

        private bool mIsCustomConfiguration;

        public bool IsCustomConfiguration
        {
            get => mIsCustomConfiguration;
            private set
            {
                mIsCustomConfiguration = value;
                OnPropertyChanged(nameof(IsCustomConfiguration));
            }
        }

        private DrawerConfigurationOptions? mSelectedConfigurationOption;

        public DrawerConfigurationOptions? SelectedConfigurationOption
        {
            get => mSelectedConfigurationOption;
            set
            {
                mSelectedConfigurationOption = value;
                OnPropertyChanged(nameof(SelectedConfigurationOption));
                if (value != null)
                {
                    // The update runs on a background task, so the drawer list and status change
                    // after the setter returns. Null skips the update entirely.
                    ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => { UpdateSelectedConfigurationOption(value.Value); });
                }
            }
        }

        private void UpdateSelectedConfigurationOption(DrawerConfigurationOptions option)
        {
            // Only the Custom option unlocks the add and remove commands, which check
            // SelectedConfigurationOption themselves.
            IsCustomConfiguration = option == DrawerConfigurationOptions.Custom;
            switch (option)
            {
                case DrawerConfigurationOptions.Standard8Drawer:
                    TotalNumSlots = STANDARD_SLOT_TOTAL_HEIGHT;
                    DrawerSlotHeights.ClearAndAddRange(Standard8ConfigurationHeights);
                    break;
                case DrawerConfigurationOptions.Standard7Drawer:
                    TotalNumSlots = STANDARD_SLOT_TOTAL_HEIGHT;
                    DrawerSlotHeights.ClearAndAddRange(Standard7ConfigurationHeights);
                    break;
                case DrawerConfigurationOptions.Custom:
                    // Choosing Custom empties the list but keeps the current total. The user then
                    // fills it drawer by drawer.
                    DrawerSlotHeights.Clear();
                    break;
                default:
                    throw new NotImplementedException($"DrawerConfigurationOptions {option} notimplemented");
            }

            UpdateStatus();
        }

        private bool mIsValidSet;

        public bool IsValidSet
        {
            get => mIsValidSet;
            private set
            {
                mIsValidSet = value;
                OnPropertyChanged(nameof(IsValidSet));
            }
        }

        private int mAvailableSlotSpace;

        public int AvailableSlotSpace
        {
            get => mAvailableSlotSpace;
            private set
            {
                mAvailableSlotSpace = value;
                OnPropertyChanged(nameof(AvailableSlotSpace));
            }
        }

        /// <summary>
        /// Drawer sizes offered to the user in inches. AddDrawerCommand halves them into slots, so
        /// 2..12 inches become 1..6 slots.
        /// </summary>
        public IEnumerable<int> CustomDrawerHeights { get; } = new List<int>() {2, 4, 6, 8, 10, 12};

        /// <summary>
        /// Ordered slot heights of the drawers, top entry first; the list that is returned on
        /// Finish.
        /// </summary>
        public ObservableCollectionRange<int> DrawerSlotHeights { get; } = new ObservableCollectionRange<int>();

        public ICommand AddDrawerCommand { get; }
        public ICommand RemoveLastDrawerCommand { get; }
        public ICommand SetTotalSlotHeightCommand { get; }

        public ICommand CustomizeHeightCommand { get; }
        private readonly Action<IEnumerable<int>> mCallback;

        private readonly List<int> Standard8ConfigurationHeights = new List<int> {2, 1, 1, 1, 2, 2, 2, 3};
        private readonly List<int> Standard7ConfigurationHeights = new List<int> {2, 1, 1, 2, 2, 2, 4};
        public DrawerConfigurationSelectorVM(IEnumerable<int> currentDrawerConfigSlotHeights, Action<IEnumerable<int>> callback, IDisplayManagerInfo info) : base(GUIStrings.Select + " " + GUIStrings.DrawerHeights, info)
        {
            // A null input or any non-positive height is treated as unknown. The selector then
            // starts from the standard total with no option chosen and an empty list, so Finish
            // stays disabled.
            if (currentDrawerConfigSlotHeights == null || currentDrawerConfigSlotHeights.Any(dh => dh <= 0))
            {
                TotalNumSlots = STANDARD_SLOT_TOTAL_HEIGHT;
                SelectedConfigurationOption = null;
            }
            else if (currentDrawerConfigSlotHeights.SequenceEqual(Standard8ConfigurationHeights))
            {
                SelectedConfigurationOption = DrawerConfigurationOptions.Standard8Drawer;
            }
            else if (currentDrawerConfigSlotHeights.SequenceEqual(Standard7ConfigurationHeights))
            {
                SelectedConfigurationOption = DrawerConfigurationOptions.Standard7Drawer;
            }
            else
            {
                // The backing field is set directly so the setter's background update does not
                // run, because that update would clear the heights loaded just below.
                mSelectedConfigurationOption = DrawerConfigurationOptions.Custom;
                IsCustomConfiguration = true;
                DrawerSlotHeights.AddRange(currentDrawerConfigSlotHeights.ToList());
                // A custom starting layout sets the total to the sum of its own heights, so it
                // begins valid with zero space left.
                TotalNumSlots = DrawerSlotHeights.Sum();
                OnPropertyChanged(nameof(SelectedConfigurationOption));
            }

            mCallback = callback;

            // The command parameter is cast to int and must be an inch height from
            // CustomDrawerHeights.
            AddDrawerCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.Save_User_Collection_3334, HandlerType.GUIResponseHandler)
            {
                CanExecuteDelegate = x => AddDrawerCommandCanExecute((int) x),
                ExecuteDelegate = x => AddDrawerCommandExecute((int) x)
            };

            RemoveLastDrawerCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.Save_User_Collection_3335, HandlerType.GUIResponseHandler)
            {
                CanExecuteDelegate = x => RemoveLastDrawerCanExecute(),
                ExecuteDelegate = x => RemoveLastDrawerExecute()
            };

            CustomizeHeightCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.Save_User_Collection_3336, HandlerType.GUIResponseHandler)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => CustomizeHeightCommandExecute()
            };

            // For the standard presets this runs before the background update has filled the list;
            // the background update calls UpdateStatus again when it is done.
            UpdateStatus();
        }


        /// <summary>
        /// Any standard logic that occurs while adding, removing, changing heights, etc.
        /// Handles updating computed properties, etc.
        /// </summary>
        private void UpdateStatus()
        {
            NumDrawers = DrawerSlotHeights.Count();
            // Example: total 14 with drawers 2,4,6 leaves 2 slots available, so IsValidSet is
            // false.
            AvailableSlotSpace = TotalNumSlots - DrawerSlotHeights.Sum();
            // Valid only when the drawers exactly fill the total and at least one drawer exists.
            IsValidSet = AvailableSlotSpace == 0 && NumDrawers > 0;
        }

        public bool AddDrawerCommandCanExecute(int inchHeight)
        {
            // Integer division maps inches to slots. For example, 6 inches needs 3 slots and is
            // allowed only while at least 3 slots remain.
            return inchHeight / 2 <= AvailableSlotSpace && SelectedConfigurationOption == DrawerConfigurationOptions.Custom;
        }

        public void AddDrawerCommandExecute(int inchHeight)
        {
            var slotHeight = inchHeight / 2;
            DrawerSlotHeights.Add(slotHeight);
            UpdateStatus();
        }

        public bool RemoveLastDrawerCanExecute()
        {
            return NumDrawers > 0 && SelectedConfigurationOption == DrawerConfigurationOptions.Custom;
        }

        public void RemoveLastDrawerExecute()
        {
            // Removes the bottom-most entry; RemoveLastDrawerCanExecute ensures the list is not
            // empty.
            DrawerSlotHeights.RemoveAt(DrawerSlotHeights.Count - 1);
            UpdateStatus();
        }

        protected override bool FinishCommandCanExecute()
        {
            return IsValidSet;
        }

        protected override void CancelCommandExecute()
        {
            // Null tells ConfigurationManagerVM that the user cancelled.
            OnFinished();
            mCallback?.Invoke(null);
        }

        protected override void FinishCommandExecute()
        {
            OnFinished();
            // A copy of the list is passed, so later changes to the observable collection do not
            // alter what the caller received.
            mCallback?.Invoke(DrawerSlotHeights.ToList());
        }

        public void CustomizeHeightCommandExecute()
        {
            // The nested selector starts at the current total and reports back through
            // OnCustomizeHeightChanged.
            new ToolboxHeightSelectorVM(TotalNumSlots, STANDARD_SLOT_TOTAL_HEIGHT, MAXIMUM_SLOT_TOTAL_HEIGHT, OnCustomizeHeightChanged, Info).Launch();
        }

        private void OnCustomizeHeightChanged(int? newSlotHeight)
        {
            if (newSlotHeight != null)
            {
                Log.Write($"TotalSlotHeight changed to {newSlotHeight.Value}");
                TotalNumSlots = newSlotHeight.Value;
                // Drawers are kept only if they still fit the new total. For example, drawers
                // summing 14 with a new total of 12 are all cleared, leaving 12 slots available.
                if (DrawerSlotHeights.Sum() > TotalNumSlots)
                {
                    DrawerSlotHeights.Clear();
                }

                UpdateStatus();
            }
            else
            {
                Log.Write("Customize height cancelled");
            }
        }
    }
}
