/*
 * Code-behind for the Impinj RFID diagnostics view that keeps the results text box scrolled to its
 * newest text.
 */
using System.Windows;
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Portal.Diagnostics
{
    public partial class ImpinjRfidDiagnosticsView : UserControl
    {
        public ImpinjRfidDiagnosticsView()
        {
            InitializeComponent();
        }

        private void OnResultsTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                tb.ScrollToEnd();
            }
        }
    }
}
