using System.Windows.Controls;

namespace ToolControlGUI.Reports.ToolState
{
    /// <summary>The view of the Tool states tab (<see cref="ToolStatesVM"/>).</summary>
    public partial class ToolStatesView : UserControl
    {
        public ToolStatesView()
        {
            InitializeComponent();
        }
    }
}
