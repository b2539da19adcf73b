/*
 * Decides whether a toolbox hardware initialization result needs a guided detour, and if so shows
 * a diagnostics dialog that offers to jump to the menu process that resolves it.
 * HandleHardwareInitError returns true only when it has launched such a dialog. In that case the
 * caller's callback is invoked later, from OnStartDiagnosticsResponse, with a condition code that
 * sums up the user's choice. Any other condition returns false, with no dialog and no callback.
 */
using System;
using ToolControlDevice.Hardware.Toolbox.UserControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    internal static class InitErrorHandlerToolbox
    {
        /* Allows the user to jump to the appropriate menu item to fix the problem. */
        public static bool HandleHardwareInitError(ToolboxHardware toolboxHardware, bool isLogInAttempt, Action<ConditionCodes> resultCallback)
        {
            // On a login attempt the continue button says login goes ahead without hardware
            // access; otherwise it is the plain continue text.
            var continueString = isLogInAttempt ? GUIStrings.LogInNoHardwareAccess : GUIStrings.Continue;

            switch (toolboxHardware.InitializeResult.Condition)
            {
                case ConditionCodes.NoError:
                    return false; // Only actual hardware errors are handled
                // Drawer height mismatches and both firmware version mismatches all lead to the
                // same camera configuration drawer heights process.
                case ConditionCodes.IncompatibleDrawerHeights:
                case ConditionCodes.IncompatibleKioskFirmwareVersion:
                case ConditionCodes.IncompatibleMiniKioskFirmwareVersion:
                    {
                        /* Drawer sensor issue*/
                        new DiagnosticsButtonDialogVM(toolboxHardware.Info, toolboxHardware.InitializeResult,
                                GUIStrings.NewCameraHardwareDetected + "\n" + GUIStrings.ConfigurationProcessRequired,
                                GUIStrings.JumpToProcessStartScreen, continueString,
                                GUIStrings.Cancel, isLogInAttempt,
                                response =>
                                {
                                    OnStartDiagnosticsResponse(response, ToolboxSystemChangesMenuVM.GetCameraConfigDrawerHeightsButton(toolboxHardware.Info, toolboxHardware), resultCallback);
                                }
                            )
                            .Launch();
                        // True tells the caller that a dialog is pending and that resultCallback
                        // will fire once it is answered.
                        return true;
                    }
                case ConditionCodes.UnsupportedHardwareDetected:
                    {
                        /* Camera calibration */
                        new DiagnosticsButtonDialogVM(toolboxHardware.Info, toolboxHardware.InitializeResult,
                                GUIStrings.CalibrationProcessRequired,
                                GUIStrings.JumpToProcessStartScreen, continueString,
                                GUIStrings.Cancel, isLogInAttempt,
                                response =>
                                {
                                    OnStartDiagnosticsResponse(response, ToolboxTroubleshootingMenuVM.GetCameraCalibrationMenuButton(toolboxHardware.Info, toolboxHardware), resultCallback);
                                }
                            )
                            .Launch();
                        return true;
                    }
                // Any other condition, error or not, is left for the caller to handle.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps the three-way dialog answer. True starts the chosen menu item and reports
        /// UserCanceledOperation, false reports PreCheckFail, and null (cancel) also reports
        /// UserCanceledOperation. A null resultCallback is tolerated in every branch.
        /// </summary>
        private static void OnStartDiagnosticsResponse(bool? response, IMenuButtonProvider diagnosticsMenuItem, Action<ConditionCodes> resultCallback)
        {
            if (response.HasValue)
            {
                if (response.Value)
                {
                    // The menu item is started before the callback fires, so the caller hears back
                    // only after the switch to the other menu has begun.
                    diagnosticsMenuItem.Start();
                    resultCallback?.Invoke(ConditionCodes.UserCanceledOperation); // Didn't really cancel the log in, but did switch to another menu
                }
                else
                    resultCallback?.Invoke(ConditionCodes.PreCheckFail);
            }
            else
                resultCallback?.Invoke(ConditionCodes.UserCanceledOperation);
        }
    }
}
