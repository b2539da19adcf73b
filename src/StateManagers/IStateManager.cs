using ToolControlDevice.Hardware;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlSystem.Enums;
using ToolControlDevice.Login;
using ToolControlSystem;
using ToolControlDevice.Hardware.Interfaces;
using System;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// A manager that wraps up a process (login, a drawer being opened, shutdown...). Also manages CPS device communication (sending data updates, checking configuration etc.)
    /// during that process if needed.
    /// </summary>
    public interface IStateManager : IDisposable
    {
        /// <summary>
        /// Lets callers ask before leaving or shutting down whether the current process holds work
        /// that would be lost, so they can warn the user or hold off.
        /// </summary>
        bool AreThereUnsavedChanges();
        /// <summary>
        /// The current status in a language appropraite format.
        /// </summary>
        string CurrentStatus { get; }
        /// <summary>
        /// Whether the logout button is available.
        /// </summary>
        bool SupportsLogout { get; }
        /// <summary>
        /// When logging out should give a warning of why.
        /// </summary>
        string LogOutMessage { get; }
        /// <summary>
        /// The tool list view model the current process shows; screens that list tools bind to
        /// this.
        /// </summary>
        AbstractToolDisplayListVM ToolListManager { get; }
        /// <summary>
        /// Whether the device supports inventory.
        /// </summary>
        bool SupportsInventory { get; }
        /// <summary>
        /// Shutdown process.
        /// </summary>
        /// <param name="removePower">Whether the shut down process should remove power.</param>
        /// <param name="immediateLogout">Whether the logout should be immediate (no pause).</param>
        /// <param name="emergencyShutdown">Whether this is an emergency shutdown.</param>
        /// <param name="doNotWaitForLogoutDuringShutdown">Whether to wait some time before shutting down.</param>
        /// <param name="callback">Callback for the return value from shutdown.</param>
        void Shutdown(bool removePower, bool immediateLogout, bool emergencyShutdown, bool doNotWaitForLogoutDuringShutdown, Action<bool> callback);
        /// <summary>
        /// Interrupt shutdown once shutdown has begun but the callback returned.
        /// </summary>
        bool CancelShutdown();
        /// <summary>
        /// Whether the device supports a hardware monitor.
        /// </summary>
        IDisposable HardwareMonitor { get; }
        /// <summary>
        /// Whether the device supports sendAudit.
        /// </summary>
        bool SupportsAudit { get; }
        /// <summary>
        /// Starts audit.
        /// </summary>

        ConditionCodes StartAudit();
        /// <summary>
        /// Whether cps is simulated.
        /// </summary>
        bool IsSimulatedHardware { get; }
        /// <summary>
        /// The hardware interface for cps.
        /// </summary>
        IMainHwInterface HardwareInterface { get; }
        /// <summary>
        /// Reinitialize cps.
        /// </summary>
        void Reinitialize();
        /// <summary>
        /// Switch CPS into diagnostics mode.
        /// </summary>
        /// <param name="callback">a call back that is invoked during the mode switch with status information.</param>
        void StartSpecialDiagnosticsMode(Action<ToolControlSystem.Enums.ConditionCodes> callback);
        /// <summary>
        /// Exit cps diagnostics mode.
        /// </summary>
        void EndSpecialDiagnosticsMode();
        /// <summary>
        /// Start the session.
        /// </summary>
        void StartSessionDuringDiagnostics(string logMessage);
        /// <summary>
        /// End the session.
        /// </summary>
        /// <param name="timeStamp">The time the session was ended.</param>
        void EndSessionDuringDiagnostics(DateTime timeStamp);
        /// <summary>
        /// Handle any errors during initialization.
        /// </summary>
        /// <param name="error">The initialization error that occurred.</param>
        /// <param name="isLogIn">Whether the error occurred during log in. Log in errors tend to be more damaging.</param>
        /// <param name="callback">The callback to invoke after the error is handled.</param>
        void HandleInitializeError(ConditionInfo error, bool isLogIn, Action<ToolControlSystem.Enums.ConditionCodes> callback);
	}
}
