/*
 * Overlay that shows battery details from a BatteryStatusMonitor. Cancelling while battery eject
 * (replace) mode is active opens a dialog first, and if the user chooses to end that mode, eject
 * mode is switched off before the overlay closes. The QR action also opens a dialog first, asking
 * for either the summary or the selected battery's details. The answer is stored in a field, and
 * then the base QR flow runs, which gets its text from GetQrString.
 */
using Common;
using ToolControlDevice.Hardware;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.OverlayControls;

public class BatteryDetailsOverlayVM : AbstractStandardDeviceOverlayVM
{
    public BatteryStatusMonitor StatusMonitor { get; }
    private bool mShowSummaryForQrString = true; //set by the Qr overlay question, then used in string generation

    public BatteryDetailsOverlayVM(BatteryStatusMonitor statusMonitor, IDisplayManagerInfo info) : base(
        GUIStrings.BatteryDetails, info, HelpMenuKey.ComingSoon, true, 0)
    {
        StatusMonitor = statusMonitor;
    }

    protected override void CancelCommandExecute()
    {
        if (StatusMonitor.IsEjectMode)
        {
            Log.Write("Still in battery replace mode, asking user to end replace mode (yes) or abort cancel (no)");
            new DialogOverlayVM(GUIStrings.BatteryReplaceModeActiveWarning, Info,
                OnChangeSwapModeResponse, $"{GUIStrings.Cancel}: {GUIStrings.BatteryReplaceMode}", GUIStrings.Back,
                0).Launch();
        }
        else
        {
            base.CancelCommandExecute();
        }
    }

    private void OnChangeSwapModeResponse(bool sendLeaveSwapMode)
    {
        Log.Write($"User response {sendLeaveSwapMode}");
        if (sendLeaveSwapMode)
        {
            // No toggle is sent if eject mode has already ended or an eject command is still
            // running, so the command is not issued twice. The overlay closes in either case.
            if (StatusMonitor.IsEjectMode && !StatusMonitor.EjectCommandExecuting)
            {
                StatusMonitor.SetBatteryEjectModeCommand.Execute(null);
            }
            base.CancelCommandExecute();
        }
    }

    protected override void QrCommandExecute()
    {
        new DialogOverlayVM(GUIStrings.SelectOptionPrompt, Info, OnQrOptionSelected, GUIStrings.Summary,
            GUIStrings.BatteryDetails + "\n" + GUIStrings.SelectedItems, 10).Launch();
    }

    private void OnQrOptionSelected(bool isSummarySelected)
    {
        // This is set before the base QR flow runs, so the string built afterwards reflects the
        // user's choice.
        mShowSummaryForQrString = isSummarySelected;
        base.QrCommandExecute();
    }

    protected override string GetQrString()
    {
        if (StatusMonitor != null)
        {
            if (mShowSummaryForQrString)
            {
                // A missing monitor, status or selected battery gives the literal text "null"
                // instead of an empty code.
                return StatusMonitor.Status?.LogInfoShort() ?? "null";
            }
            else
            {
                return StatusMonitor.SelectedBattery?.LogInfo() ?? "null";
            }
        }
        else
        {
            return "null";
        }
    }
}
