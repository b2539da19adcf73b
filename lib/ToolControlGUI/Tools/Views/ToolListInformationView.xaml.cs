using System.Windows.Controls;

namespace ToolControlGUI.Tools.Views
{
    /// <summary>The view of a tool list message (ToolListInformationVM).</summary>
    public partial class ToolListInformationView : UserControl
    {
        public ToolListInformationView()
        {
            InitializeComponent();
        }
    }
}
