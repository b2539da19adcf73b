/*
 * View model for an overlay that runs a hardware initializer and shows its progress. The
 * constructor subscribes to the initializer's status text, and Activate starts the initializer.
 * The result handler shows the final condition, unsubscribes, finishes the overlay and then hands
 * the result to the caller's callback.
 */
using System;
using ToolControlSystem;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlSystem.LocalizedText;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using Common;

namespace ToolControlDevice.OverlayControls
{
    public class HardwareInitializerOverlayVM : AbstractOverlayVM
    {
        public string MainTitle { get; }

        private string mCurrentStatus = String.Empty;
        public string CurrentStatus { get => mCurrentStatus; set { mCurrentStatus = value; OnPropertyChanged(nameof(CurrentStatus)); } }

        private IHardwareInitializer mInitializer;
        private Action<ToolControlSystem.ConditionInfo> mCallback;

        public HardwareInitializerOverlayVM(IHardwareInitializer hwInitializer, Action<ConditionInfo> callback, string title, string serialNumber,
            IDisplayManagerInfo info)
            : base(info)
        {
            MainTitle = title + "\n" + serialNumber + "  (9.6.6.0508)";

            mCallback = callback;
            mInitializer = hwInitializer;
            mInitializer.StatusUpdated += OnStatusUpdated;
        }

        public override void Activate()
        {
            // OnInitializerResult is passed as the completion callback, so nothing runs until the
            // overlay is activated.
            mInitializer.Start(OnInitializerResult);
        }

        private void OnStatusUpdated(string status)
        {
            CurrentStatus = status;
        }

        private void OnInitializerResult(ConditionInfo result)
        {
            // The final text joins the condition and its details on two lines. Unsubscribing next
            // keeps later status events from overwriting it.
            CurrentStatus = result.Condition + "\n" + result.Details;

            if (mInitializer != null)
            {
                mInitializer.StatusUpdated -= OnStatusUpdated;
            }
            
            // The base finishing logic runs before the caller's callback sees the result.
            OnFinished();

            mCallback?.Invoke(result);
        }

        protected override void OnFinished()
        {
            base.OnFinished();
        }
    }
}
