using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Linq;
using Common;

namespace ToolControlGUI.Printer
{
    /// <summary>
    /// Picks the station's printers: for each printer type the station supports, one of the
    /// printers Windows has (or none). Starts from the display's printers and reports through
    /// the callback whether the choice differs from them.
    /// </summary>
    public class PrintersEditorVM : NotifyPropertyChangedBase
    {
        private readonly Action<bool> mIsChangedCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display whose printers are edited.</param>
        /// <param name="isChangedCallback">Told, after each choice, whether the printers now differ from the display's.</param>
        /// <param name="canEdit">Whether the user may change the choice.</param>
        /// <param name="supportsReceiptPrinter">Whether the station has a receipt printer.</param>
        /// <param name="supportsLabelPrinter">Whether the station has a label printer.</param>
        public PrintersEditorVM(IDisplayManagerInfo info, Action<bool> isChangedCallback, bool canEdit, bool supportsReceiptPrinter, bool supportsLabelPrinter)
        {
            mIsChangedCallback = isChangedCallback;
            CanEdit = canEdit;
            List<string> installed = InstalledPrinters();

            var selections = new List<PrinterSelection>();
            if (supportsReceiptPrinter)
            {
                selections.Add(new PrinterSelection(this, SupportedPrinterTypes.Receipt, installed, info.Printers));
            }
            if (supportsLabelPrinter)
            {
                selections.Add(new PrinterSelection(this, SupportedPrinterTypes.Label, installed, info.Printers));
            }
            Selections = new ReadOnlyCollection<PrinterSelection>(selections);
        }

        //---------------------------------------------------------------------------------------------
        public bool CanEdit { get; }

        /// <summary>One choice for each printer type of the station.</summary>
        public ReadOnlyCollection<PrinterSelection> Selections { get; }

        /// <summary>Whether any choice differs from the display's printers.</summary>
        public bool IsChanged => Selections.Any(s => s.IsChanged);

        //---------------------------------------------------------------------------------------------
        /// <summary>The chosen printers, one per type that has one.</summary>
        public List<PrinterConfig> GetPrinterUpdate()
        {
            return Selections.Where(s => !string.IsNullOrEmpty(s.SelectedPrinter))
                             .Select(s => new PrinterConfig { Name = s.SelectedPrinter, Type = s.Type })
                             .ToList();
        }

        //---------------------------------------------------------------------------------------------
        private void OnSelectionChanged()
        {
            OnPropertyChanged(nameof(IsChanged));
            mIsChangedCallback?.Invoke(IsChanged);
        }

        //---------------------------------------------------------------------------------------------
        private static List<string> InstalledPrinters()
        {
            try
            {
                return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Warning, "Printers cannot be listed: " + ex.Message);
                return new List<string>();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The choice of the printer of one type: none ("") or one of the installed printers.</summary>
        public class PrinterSelection : NotifyPropertyChangedBase
        {
            private readonly PrintersEditorVM mOwner;
            private readonly string mOriginalPrinter;
            private string mSelectedPrinter;

            //---------------------------------------------------------------------------------------------
            internal PrinterSelection(PrintersEditorVM owner, SupportedPrinterTypes type, List<string> installed, List<PrinterConfig> current)
            {
                mOwner = owner;
                Type = type;
                mOriginalPrinter = current?.FirstOrDefault(p => p.Type == type)?.Name ?? string.Empty;
                var available = new List<string> { string.Empty };
                available.AddRange(installed);
                if (mOriginalPrinter.Length > 0 && !available.Contains(mOriginalPrinter))
                {
                    // A stored printer that Windows no longer has stays choosable, so it shows.
                    available.Add(mOriginalPrinter);
                }
                AvailablePrinters = new ReadOnlyCollection<string>(available);
                mSelectedPrinter = mOriginalPrinter;
            }

            //---------------------------------------------------------------------------------------------
            public SupportedPrinterTypes Type { get; }

            public ReadOnlyCollection<string> AvailablePrinters { get; }

            public bool CanEdit => mOwner.CanEdit;

            public bool IsChanged => !string.Equals(mSelectedPrinter, mOriginalPrinter, StringComparison.Ordinal);

            //---------------------------------------------------------------------------------------------
            public string SelectedPrinter
            {
                get => mSelectedPrinter;
                set
                {
                    if (!mOwner.CanEdit || value == mSelectedPrinter)
                    {
                        return;
                    }
                    mSelectedPrinter = value ?? string.Empty;
                    OnPropertyChanged(nameof(SelectedPrinter));
                    OnPropertyChanged(nameof(IsChanged));
                    mOwner.OnSelectionChanged();
                }
            }
        }
    }
}
