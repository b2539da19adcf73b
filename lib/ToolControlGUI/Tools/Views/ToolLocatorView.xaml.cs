using System.Windows.Controls;

namespace ToolControlGUI.Tools.Views
{
    /// <summary>The view of the tool locator (ToolLocatorVM): the drawer image with the regions marked.</summary>
    public partial class ToolLocatorView : UserControl
    {
        public ToolLocatorView()
        {
            InitializeComponent();
        }
    }
}
