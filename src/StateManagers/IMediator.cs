using System;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System.Linq;
using ToolControlDevice.Login;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// An interface that defines the functions/objects that need to be accessed by other Mediators (in the Toolbox).
    /// </summary>
    public interface IMediator : IDeviceInfo, IDisplayManagerInfo
    {
        /// <summary>
        /// Sets the current logged in employee. The "permissions" and "hasRight" objects both hold the permissions/rights for the passed in employee and should be set
        /// at the same time.
        /// </summary>
        /// <param name="currentEmployee">The currently logged in employee.</param>
        /// <param name="permisisons">Whether a user has a certain right (differs from "rights" in that this is not tied to the hardware/devices).</param>
        void SetLoggedInEmployee(WcfEmployee currentEmployee, bool[] permisisons);
        /// <summary>
        /// Sets the current logged in employee as the default employee.
        /// </summary>
        void SetLoggedOutEmployee();
        /// <summary>
        /// Starts a session for a device.  Typically set by LogIn screen.
        /// </summary>
        void StartSession(LogInCompleteData logInData);
        /// <summary>
        /// Conveys info to the device that the session has concluded.  Returns whether the current session session is this one.
        /// </summary>
        /// <param name="isDiagnosticsSession">Used mostly when the system was in Diagnostics, the logs need to be generated in a certain way to know that the system left and entered a special diagnostics mode. See EnterDiagnostics for more info.</param>
        void EndSession(DateTime timeStamp, bool isDiagnosticsSession = false);   
        /// <summary>
        /// Starts shutdown on all devices.
        /// </summary>
        void Shutdown();
        /// <summary>
        /// Closes all overlays.  Used when changing between today(actual) and archived contexts.
        /// </summary>
        /// <param name="finishType">the type of finish on the left-overlay.</param>
        void CloseAllOverlays(OverlayFinishTypes finishType);
    }
}
