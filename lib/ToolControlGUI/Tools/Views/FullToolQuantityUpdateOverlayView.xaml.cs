using System.Windows.Controls;

namespace ToolControlGUI.Tools.Views
{
    /// <summary>The view of the quantity change of a tool (FullToolQuantityUpdateOverlayVM).</summary>
    public partial class FullToolQuantityUpdateOverlayView : UserControl
    {
        public FullToolQuantityUpdateOverlayView()
        {
            InitializeComponent();
        }
    }
}
