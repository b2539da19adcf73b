using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of an image overlay: the image, its details and its buttons.</summary>
    public partial class AbstractImageOverlayView : UserControl
    {
        public AbstractImageOverlayView()
        {
            InitializeComponent();
        }
    }
}
