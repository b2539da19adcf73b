namespace ToolControlDevice.Hardware.ToolKiosk
{
    using System;

    using ToolControlGUI.Shared;
    using ToolControlGUI.Shared.SelectorButtons;
    
    using ToolControlSystem.Enums;
    using ToolControlSystem.LocalizedText;

    using ToolControlDevice.Hardware.ToolKiosk.UserControls;

    internal class InitErrorHandlerKiosk
    {
        /// <summary>
        /// Handler for all kinds of kiosk side hardware failures, card is up in the menu to nudge the user to make the
        /// appropriate static configuration changes and start those hardware tests themselves
        /// </summary>
        /// <param name="toolReturnHardware"></param>
        /// <param name="isLogInAttempt">whether this was because of a login failure, changes the message notificaiton we show</param>
        /// <param name="resultCallback">used if the user chose no to accommodate for the log in failure but non configurable hardware issue, to mark it as expected</param>
        /// <returns></returns>
        public static bool HandleHardwareInitError(ToolReturnHardware toolReturnHardware, bool isLogInAttempt, Action<ConditionCodes> resultCallback)
        {
            string noPath = isLogInAttempt ? GUIStrings.LogInNoHardwareAccess : GUIStrings.Continue;

            switch (toolReturnHardware.InitializeResult.Condition)
            {
                case ConditionCodes.None:
                    return false;

                case ConditionCodes.Ser_ToolReturn_FailToolReturnDoorsInit:
                case ConditionCodes.FxErrorHardwareLayoutUndefined:
                case ConditionCodes.FxErrorHardwareMismatch:
                case ConditionCodes.ToolKioskMissingSetupInfo:

                    new DiagnosticsButtonDialogVM(
                       toolReturnHardware.Info,
                       toolReturnHardware.InitializeResult,
                       GUIStrings.ConfigurationProcessRequired + "\n" + GUIStrings.ToolReturnDoorConfiguration,
                       GUIStrings.JumpToProcessStartScreen,
                       noPath,
                       GUIStrings.Cancel,
                       isLogInAttempt,
                       (response) => OnStartDiagnosticsResponse(response, ToolReturnSystemChangesMenuVM.GetDoorConfigurationButton(toolReturnHardware.Info, toolReturnHardware), resultCallback)
                   ).Launch();

                    return true;


                // can be expanded with various non-recoverable hardware init faults

                default: 
                    return false;
            }
        }

        /// <summary>
        /// Yes starts the configuration process and cancels the current flow. No continues with
        /// Success. Dismissing the dialog counts as a cancel.
        /// </summary>
        private static void OnStartDiagnosticsResponse(bool? response, IMenuButtonProvider diagnosticsMenuItem, Action<ConditionCodes> resultCallback)
        {
            if (response != null)
            {
                if (response == true)
                {
                    diagnosticsMenuItem.Start();

                    resultCallback?.Invoke(ConditionCodes.ToolInit_CanceledByUser);
                }
                else
                {
                    resultCallback?.Invoke(ConditionCodes.Success);
                }
            }
            else
            {
                // if launched by user then dialog was dismissed so this cancels the login
                resultCallback?.Invoke(ConditionCodes.ToolInit_CanceledByUser);
            }
        }
    }
}
