/*
 * Backs a dialog shown when a lock operation fails, with retry, cancel, continue, shutdown and
 * diagnostics buttons. Retry, cancel and continue hand their work to an
 * IDeviceChangeStateTransitionHelper, and shutdown is published as an event. Every command is
 * disabled while ProcessIsActive is true. Each action sets it before starting, and within this
 * class only RetryCallback clears it. After an action the buttons stay disabled until the caller
 * invokes RetryCallback, or Close to end the dialog. Which optional buttons can run is fixed by
 * the constructor arguments.
 */
using System;
using System.Windows.Input;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class LockFailDialogVM : AbstractOverlayVM
    {
        private bool mProcessIsActive;
        private readonly IDeviceChangeStateTransitionHelper mItem;

        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand DiagnosticsCommand { get; }
        public ICommand ShutdownCommand { get; }
        public ICommand ContinueCommand { get; }

        /// <summary>
        /// Setting this also asks for every command's CanExecute to be re-evaluated, so the buttons
        /// change state at once.
        /// </summary>
        public bool ProcessIsActive { get => mProcessIsActive; set { mProcessIsActive = value; OnPropertyChanged(nameof(ProcessIsActive)); ThreadHelper.RefreshCommandCanExecute(); } }
        public string ErrorMessage { get; }
        public string RetryMessage { get; }
        public bool EnableShutdown { get; }
        public bool EnableDiagnostics { get; }
        public bool EnableContinue { get; }
        public bool EnableCancel { get; }

        /// <summary>
        /// Diagnostics is disabled whatever the arguments are. Cancel is enabled by default, while
        /// continue and shutdown must be requested.
        /// </summary>
        public LockFailDialogVM(IDisplayManagerInfo info, string errorMessage, string retryMessage, IDeviceChangeStateTransitionHelper item, bool enableContinue = false, bool enableShutdown = false,
            bool enableCancel = true) : base(info)
        {
            mItem = item;
            ErrorMessage = errorMessage;
            RetryMessage = retryMessage;
            EnableContinue = enableContinue;
            EnableDiagnostics = false;
            EnableShutdown = enableShutdown;
            EnableCancel = enableCancel;

            // Retry has no extra flag and can run whenever no action is in progress.
            RetryCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.OverlayLockFailRetry, HandlerType.Single)
            {
                CanExecuteDelegate = x => CommandCanExecute(),
                ExecuteDelegate = x => RetryCommandExecute()
            };

            CancelCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.OverlayLockFailCancel, HandlerType.Single)
            {
                CanExecuteDelegate = x => CommandCanExecute() && EnableCancel,
                ExecuteDelegate = x => CancelCommandExecute()
            };

            DiagnosticsCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.OverlayLockFailDiagnostics, HandlerType.Single)
            {
                CanExecuteDelegate = x => CommandCanExecute() && EnableDiagnostics,
                ExecuteDelegate = x => DiagnosticsCommandExecute()
            };

            ShutdownCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.OverlayLockFailShutdown, HandlerType.Single)
            {
                CanExecuteDelegate = x => CommandCanExecute() && EnableShutdown,
                ExecuteDelegate = x => ShutdownCommandExecute()
            };

            ContinueCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.OverlayLockFailContinue, HandlerType.Single)
            {
                CanExecuteDelegate = x => CommandCanExecute() && EnableContinue,
                ExecuteDelegate = x => ContinueCommandExecute()
            };
        }

        /// <summary>
        /// Shared guard for all five commands; it blocks a second press while an earlier action is
        /// still being processed.
        /// </summary>
        private bool CommandCanExecute()
        {
            return !ProcessIsActive;
        }

        private void RetryCommandExecute()
        {
            ProcessIsActive = true;
            mItem.Retry();
        }

        /// <summary>
        /// Cancel and Continue both call Cancel on the helper and differ only in the boolean
        /// passed: false here, true for Continue.
        /// </summary>
        private void CancelCommandExecute()
        {
            ProcessIsActive = true;
            mItem.Cancel(false);
        }

        private void DiagnosticsCommandExecute()
        {
           
        }

        private void ShutdownCommandExecute()
        {
            ProcessIsActive = true;
            // Shutdown goes through the event manager rather than mItem, and nothing here clears
            // ProcessIsActive afterwards.
            Info.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.Shutdown, "Lock fail dialog", null, true, null));
        }

        private void ContinueCommandExecute()
        {
            ProcessIsActive = true;
            mItem.Cancel(true);
        }

        /// <summary>
        /// Re-enables the buttons. No command in this class calls it, so the code driving mItem has
        /// to call it after an attempt that leaves the dialog open.
        /// </summary>
        public void RetryCallback()
        {
            ProcessIsActive = false;
        }

        /// <summary>
        /// Lets the caller end the dialog; none of the commands call it themselves.
        /// </summary>
        public void Close()
        {
            OnFinished();
        }
    }
}
