/*
 * Code-behind for the portal diagnostics view; it keeps the results text box scrolled to its
 * newest text.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Portal.Diagnostics {
  /// <summary>
  /// Interaction logic for PortalDiagnosticsView.xaml
  /// </summary>
  public partial class PortalDiagnosticsView:UserControl {
    public PortalDiagnosticsView() {
      InitializeComponent();
    }

    private void OnResultsTextBoxTextChanged(object sender, TextChangedEventArgs e) {
      (sender as TextBox)?.ScrollToEnd();
    }
  }
}
