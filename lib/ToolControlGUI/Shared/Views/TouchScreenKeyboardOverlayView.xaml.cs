using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of the on-screen keyboard.</summary>
    public partial class TouchScreenKeyboardOverlayView : UserControl
    {
        public TouchScreenKeyboardOverlayView()
        {
            InitializeComponent();
        }
    }
}
