using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of the touch file picker.</summary>
    public partial class FilePickerOverlayView : UserControl
    {
        public FilePickerOverlayView()
        {
            InitializeComponent();
        }
    }
}
