/*
 * Overlay that lets the user step the total slot height up or down by one within 1 to the maximum
 * passed in. Finish reports the chosen value to the callback, and cancel reports null. No other
 * state is changed; the caller decides what to do with the value.
 */
using System;
using System.Windows.Input;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;

using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    public class ToolboxHeightSelectorVM : AbstractStandardDeviceOverlayVM
    {
        private readonly Action<int?> mCallback;
        private int mSelectedTotalSlotHeight;
        public ToolboxHeightSelectorVM(int currentSlotTotalHeight, int standardSlotTotalHeight, int maxSlotTotalHeight, Action<int?> callback, IDisplayManagerInfo info) : base(GUIStrings.Custom + " " + GUIStrings.DrawerHeights, info)
        {
            mCallback = callback;
            StandardTotalSlotHeight = standardSlotTotalHeight;
            // The starting value is taken as given; only the commands enforce the 1..maximum
            // range.
            SelectedTotalSlotHeight = currentSlotTotalHeight;
            MaximumTotalSlotHeight = maxSlotTotalHeight;

            IncreaseCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.Save_User_Collection_3337, HandlerType.GUIResponseHandler)
            {
                CanExecuteDelegate = x => IncreaseCommandCanExecute(),
                ExecuteDelegate = x => IncreaseCommandExecute()
            };

            DecreaseCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.Save_User_Collection_3338, HandlerType.GUIResponseHandler)
            {
                CanExecuteDelegate = x => DecreaseCommandCanExecute(),
                ExecuteDelegate = x => DecreaseCommandExecute()
            };
        }


        public ICommand IncreaseCommand { get; }
        public ICommand DecreaseCommand { get; }

        public int SelectedTotalSlotHeight
        {
            get => mSelectedTotalSlotHeight;
            set
            {
                mSelectedTotalSlotHeight = value;
                OnPropertyChanged(nameof(SelectedTotalSlotHeight));
            }
        }

        public int StandardTotalSlotHeight { get; }

        public int MaximumTotalSlotHeight { get; }

        protected override void CancelCommandExecute()
        {
            OnFinished();
            mCallback?.Invoke(null);
        }

        /// <summary>
        /// Any value reachable through the commands is accepted, so Finish is always enabled.
        /// </summary>
        protected override bool FinishCommandCanExecute()
        {
            return true;
        }

        protected override void FinishCommandExecute()
        {
            OnFinished();
            mCallback?.Invoke(SelectedTotalSlotHeight);
        }

        public bool IncreaseCommandCanExecute()
        {
            // Stops at the maximum; with a maximum of 14, the value can go up to 14 but not 15.
            return SelectedTotalSlotHeight < MaximumTotalSlotHeight;
        }

        public void IncreaseCommandExecute()
        {
            SelectedTotalSlotHeight += 1;
        }

        public bool DecreaseCommandCanExecute()
        {
            // Keeps the total at 1 or more, so a total of zero slots cannot be chosen.
            return SelectedTotalSlotHeight > 1;
        }

        public void DecreaseCommandExecute()
        {
            SelectedTotalSlotHeight -= 1;
        }
    }
}
