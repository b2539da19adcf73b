using System.Windows.Controls;

namespace ToolControlGUI.History
{
    /// <summary>The view of the History tab (<see cref="HistoryVM"/>).</summary>
    public partial class HistoryTabView : UserControl
    {
        public HistoryTabView()
        {
            InitializeComponent();
        }
    }
}
