using System.Windows.Controls;

namespace ToolControlGUI.Diagnostics.Views
{
    /// <summary>The view of a diagnostics screen: title, stamp, rows of steps, menu buttons and the standard buttons.</summary>
    public partial class AbstractDiagnosticsView : UserControl
    {
        public AbstractDiagnosticsView()
        {
            InitializeComponent();
        }
    }
}
