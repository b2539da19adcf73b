using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The frame of a standard overlay that has no view of its own: instructions and the standard buttons.</summary>
    public partial class AbstractStandardDeviceOverlayView : UserControl
    {
        public AbstractStandardDeviceOverlayView()
        {
            InitializeComponent();
        }
    }
}
