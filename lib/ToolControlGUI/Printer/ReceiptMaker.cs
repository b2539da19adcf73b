using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlGUI.Printer
{
    /// <summary>
    /// Prints receipts on the display's receipt printer (the printer of type Receipt in its
    /// printer list), stamped with the display's identifier and the time.
    /// </summary>
    public static class ReceiptMaker
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Whether the printers hold a receipt printer that Windows knows; when not,
        /// <paramref name="notSupportedReason"/> says why.
        /// </summary>
        public static bool IsPrintSupported(List<PrinterConfig> printers, out string notSupportedReason)
        {
            PrinterConfig receiptPrinter = printers?.FirstOrDefault(p => p.Type == SupportedPrinterTypes.Receipt && !string.IsNullOrWhiteSpace(p.Name));
            if (receiptPrinter == null)
            {
                notSupportedReason = "No receipt printer is set up";
                return false;
            }
            if (!IsInstalled(receiptPrinter.Name))
            {
                notSupportedReason = $"The receipt printer '{receiptPrinter.Name}' is not installed";
                return false;
            }
            notSupportedReason = null;
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Prints a receipt of the lines, then whatever <paramref name="addContent"/> adds, then
        /// the display's identifier and the time; throws when there is no receipt printer.
        /// </summary>
        public static void PrintReceipt(IDisplayManagerInfo info, IEnumerable<string> contents, Action<ReceiptBuilder> addContent = null)
        {
            var receipt = new ReceiptBuilder();
            foreach (string line in contents ?? Enumerable.Empty<string>())
            {
                receipt.AddLine(line);
            }
            addContent?.Invoke(receipt);
            Print(info, receipt);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A receipt of the header lines and, for each tool, what it is and who holds it.</summary>
        public static void PrintToolDetailsReceipt(IDisplayManagerInfo info, IEnumerable<string> headerLines, IEnumerable<IToolDisplay> tools)
        {
            PrintReceipt(info, headerLines, receipt =>
            {
                receipt.AddLine(string.Empty);
                foreach (IToolDisplay tool in tools ?? Enumerable.Empty<IToolDisplay>())
                {
                    receipt.AddLine(tool.ToolDescriptionString);
                    if (!string.IsNullOrWhiteSpace(tool.IssuedToolDescriptionString))
                    {
                        receipt.AddLine("  " + tool.IssuedToolDescriptionString);
                    }
                }
            });
        }

        //---------------------------------------------------------------------------------------------
        private static void Print(IDisplayManagerInfo info, ReceiptBuilder receipt)
        {
            if (!IsPrintSupported(info.Printers, out string reason))
            {
                throw new InvalidOperationException(reason);
            }
            receipt.AddLine(string.Empty);
            receipt.AddLine(info.IdAndTimeStamp());
            string printerName = info.Printers.First(p => p.Type == SupportedPrinterTypes.Receipt && !string.IsNullOrWhiteSpace(p.Name)).Name;
            Log.Write($"Printing a receipt of {receipt.Lines.Count} lines on '{printerName}'");
            receipt.Print(printerName, "Receipt");
        }

        //---------------------------------------------------------------------------------------------
        private static bool IsInstalled(string printerName)
        {
            try
            {
                return PrinterSettings.InstalledPrinters.Cast<string>().Any(p => string.Equals(p, printerName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Warning, "Printers cannot be listed: " + ex.Message);
                return false;
            }
        }
    }
}
