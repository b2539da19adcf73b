using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The frame of a standard overlay that has no view of its own: instructions, the standard buttons and the body of an <see cref="IStandardOverlay"/> (its ContentVM, shown with that view model's view).</summary>
    public partial class AbstractStandardDeviceOverlayView : UserControl
    {
        public AbstractStandardDeviceOverlayView()
        {
            InitializeComponent();
        }
    }
}
