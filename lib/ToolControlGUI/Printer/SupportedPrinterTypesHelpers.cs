using System;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Printer
{
    /// <summary>Ties the printer types to the device parameters that store them.</summary>
    public static class SupportedPrinterTypesHelpers
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The device parameter that stores the printer of the type.</summary>
        public static ParameterNamesDevice GetParameterNamesDevice(this SupportedPrinterTypes type)
        {
            switch (type)
            {
                case SupportedPrinterTypes.Label:
                    return ParameterNamesDevice.LabelPrinter;
                case SupportedPrinterTypes.Receipt:
                    return ParameterNamesDevice.ReceiptPrinter;
                default:
                    throw new NotSupportedException(type.ToString());
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the printers to the parameters' printer list (one entry per printer, typed by number).</summary>
        public static void UpdatePrinters(WcfDeviceParameters parameters, List<PrinterConfig> printers)
        {
            foreach (PrinterConfig printer in printers)
            {
                parameters.GetPrinters().Add(new WcfDevicePrinter { Id = printer.TypeInt, DisplayName = printer.Name });
            }
        }
    }
}
