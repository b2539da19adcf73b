using System;

namespace ToolControlGUI.Printer
{
    /// <summary>A printer of the station: its name in Windows and the kind of printing it does.</summary>
    public class PrinterConfig
    {
        /// <summary>The printer's name in Windows.</summary>
        public string Name { get; set; }

        /// <summary>The printer type as stored in the parameters (see <see cref="SupportedPrinterTypes"/>).</summary>
        public int TypeInt { get; set; }

        //---------------------------------------------------------------------------------------------
        public SupportedPrinterTypes Type
        {
            get => (SupportedPrinterTypes)TypeInt;
            set => TypeInt = (int)value;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the stored number is a known printer type.</summary>
        public bool IsKnownType => Enum.IsDefined(typeof(SupportedPrinterTypes), TypeInt);
    }
}
