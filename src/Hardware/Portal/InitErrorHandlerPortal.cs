/*
 * Decides whether a portal hardware start-up result needs a user dialog, and reports the user's
 * answer through a callback. HandleHardwareInitError returns true only for PortalNeedsCalibration,
 * after launching a dialog whose answer reaches OnStartDiagnosticsResponse and then the caller's
 * callback. For Success and every other condition it returns false and never invokes the callback,
 * so the caller must handle those itself.
 */
using System;

using ToolControlDevice.Hardware.Portal.UserControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Portal
{
    internal static class InitErrorHandlerPortal
    {
        public static bool HandleHardwareInitError(PortalHardware portalHardware, bool isLogInAttempt, Action<ConditionCodes> resultCallback)
        {
            // On a login attempt the default button offers logging in without hardware access;
            // otherwise it just continues.
            string defaultButtonDesc = isLogInAttempt ? GUIStrings.LogInNoHardwareAccess : GUIStrings.Continue;

            switch (portalHardware.InitializeResult.Condition)
            {
                case ConditionCodes.Success:
                    return false;

                case ConditionCodes.PortalNeedsCalibration:
                    // The dialog result is handled asynchronously, so the true return value tells
                    // the caller to wait for resultCallback instead of proceeding.
                    new DiagnosticsButtonDialogVM(
                        portalHardware.Info,
                        portalHardware.InitializeResult,
                        GUIStrings.CalibrationProcessRequired,
                        GUIStrings.JumpToProcessStartScreen,
                        defaultButtonDesc,
                        GUIStrings.Cancel,
                        isLogInAttempt,
                        (response) => OnStartDiagnosticsResponse(response, PortalTroubleshootingMenuVM.GetBadgeReaderSetupMenuButton(portalHardware.Info), resultCallback)).Launch();
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps the dialog answer to a condition code: true starts the badge reader setup item and
        /// reports CalibrationStarted, false reports UserAbort.
        /// </summary>
        private static void OnStartDiagnosticsResponse(bool? response, IMenuButtonProvider diagnosticsMenuItem, Action<ConditionCodes> resultCallback)
        {
            if (response != null)
            {
                if (response == true)
                {
                    diagnosticsMenuItem.Start();
                    resultCallback?.Invoke(ConditionCodes.CalibrationStarted);
                }
                else
                {
                    resultCallback?.Invoke(ConditionCodes.UserAbort);
                }
            }
            else
            {
                // A null answer is also reported as CalibrationStarted, but the diagnostics item
                // is not started.
                resultCallback?.Invoke(ConditionCodes.CalibrationStarted);
            }
        }
    }
}
