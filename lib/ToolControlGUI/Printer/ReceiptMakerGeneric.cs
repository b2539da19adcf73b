using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Printer
{
    /// <summary>
    /// The receipt of a portal transaction: the tools that left through the portal (issued) and
    /// the ones that came back (not issued), under the screen's column title.
    /// </summary>
    public class ReceiptMakerGeneric
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Whether a receipt printer is set up and installed; its name when so.</summary>
        public static bool IsPrintSupported(List<PrinterConfig> printers, out string printerName)
        {
            if (!ReceiptMaker.IsPrintSupported(printers, out string reason))
            {
                Log.Write("Portal receipt not printed: " + reason);
                printerName = null;
                return false;
            }
            printerName = printers.First(p => p.Type == SupportedPrinterTypes.Receipt && !string.IsNullOrWhiteSpace(p.Name)).Name;
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Prints the receipt on the printer: the header, who and where, then the issued and the
        /// returned tools, each listed by <paramref name="primaryHeader"/> (the tool column's
        /// title) and described as on the screens.
        /// </summary>
        public void PrintPortalReceipt(IDisplayManagerInfo info, string header, string printerName, string primaryHeader,
                                       List<ToolDisplay> notIssued, List<ToolDisplay> issued)
        {
            var receipt = new ReceiptBuilder();
            receipt.AddLine(header);
            receipt.AddLine($"{info.CurrentEmployee?.DisplayName} - {info.CurrentLocation?.Name}");
            AddTools(receipt, $"{GUIStrings.Issued} ({primaryHeader})", issued);
            AddTools(receipt, $"{GUIStrings.Returned} ({primaryHeader})", notIssued);
            receipt.AddLine(string.Empty);
            receipt.AddLine(info.IdAndTimeStamp());
            Log.Write($"Printing a portal receipt on '{printerName}': {issued?.Count ?? 0} issued, {notIssued?.Count ?? 0} returned");
            receipt.Print(printerName, header);
        }

        //---------------------------------------------------------------------------------------------
        private static void AddTools(ReceiptBuilder receipt, string title, List<ToolDisplay> tools)
        {
            if (tools == null || tools.Count == 0)
            {
                return;
            }
            receipt.AddLine(string.Empty);
            receipt.AddLine($"{title}: {tools.Count}");
            foreach (ToolDisplay tool in tools)
            {
                receipt.AddLine("  " + tool.ToolDescriptionString);
            }
        }
    }
}
