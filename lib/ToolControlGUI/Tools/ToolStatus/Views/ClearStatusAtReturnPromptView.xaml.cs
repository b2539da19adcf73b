using System.Windows.Controls;

namespace ToolControlGUI.Tools.ToolStatus.Views
{
    /// <summary>The view of the question whether to clear statuses of returned tools (ClearStatusAtReturnPromptVM).</summary>
    public partial class ClearStatusAtReturnPromptView : UserControl
    {
        public ClearStatusAtReturnPromptView()
        {
            InitializeComponent();
        }
    }
}
