using System.Windows.Controls;

namespace ToolControlGUI.Tools.Views
{
    /// <summary>The view of the tool search (ToolSearchVM).</summary>
    public partial class ToolSearchView : UserControl
    {
        public ToolSearchView()
        {
            InitializeComponent();
        }
    }
}
