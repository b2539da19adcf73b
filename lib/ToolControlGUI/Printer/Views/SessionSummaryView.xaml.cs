using System.Windows.Controls;

namespace ToolControlGUI.Printer.Views
{
    /// <summary>The view of a session summary: the title, a line per item, Print and OK.</summary>
    public partial class SessionSummaryView : UserControl
    {
        public SessionSummaryView()
        {
            InitializeComponent();
        }
    }
}
