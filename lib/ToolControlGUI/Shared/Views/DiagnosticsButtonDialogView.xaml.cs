using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a dialog that offers a diagnostics or configuration process.</summary>
    public partial class DiagnosticsButtonDialogView : UserControl
    {
        public DiagnosticsButtonDialogView()
        {
            InitializeComponent();
        }
    }
}
