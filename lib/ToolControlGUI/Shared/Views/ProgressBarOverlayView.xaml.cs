using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a timed progress bar.</summary>
    public partial class ProgressBarOverlayView : UserControl
    {
        public ProgressBarOverlayView()
        {
            InitializeComponent();
        }
    }
}
