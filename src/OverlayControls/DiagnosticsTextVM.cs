/*
 * Standard device overlay that shows a titled diagnostic message, and its QR code encodes the same
 * message text.
 */
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlDevice.OverlayControls;

public class DiagnosticsTextVM : AbstractStandardDeviceOverlayVM
{
    public string MessageText { get; }

    public DiagnosticsTextVM(string titleText, string messageText,
        IDisplayManagerInfo info) : base(titleText, info, HelpMenuKey.ComingSoon, true,
        0)
    {
        MessageText = messageText;
    }

    protected override string GetQrString()
    {
        return MessageText;
    }
}
