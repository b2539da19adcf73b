using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a standard overlay around a body view model (shown with its own view).</summary>
    public partial class StandardOverlayView : UserControl
    {
        public StandardOverlayView()
        {
            InitializeComponent();
        }
    }
}
