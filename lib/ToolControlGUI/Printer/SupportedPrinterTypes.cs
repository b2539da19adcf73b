namespace ToolControlGUI.Printer
{
    /// <summary>The kinds of printer a station can have; the value is stored as the printer parameter's number.</summary>
    public enum SupportedPrinterTypes
    {
        /// <summary>A label printer (shipping stations).</summary>
        Label = 1,
        /// <summary>A receipt printer (kiosks, cribs).</summary>
        Receipt = 2
    }
}
