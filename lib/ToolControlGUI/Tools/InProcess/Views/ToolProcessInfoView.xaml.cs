using System.Windows.Controls;

namespace ToolControlGUI.Tools.InProcess.Views
{
    /// <summary>The view of the history of a tool in process (ToolProcessInfoVM).</summary>
    public partial class ToolProcessInfoView : UserControl
    {
        public ToolProcessInfoView()
        {
            InitializeComponent();
        }
    }
}
