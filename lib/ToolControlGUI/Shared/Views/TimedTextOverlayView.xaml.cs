using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a timed text.</summary>
    public partial class TimedTextOverlayView : UserControl
    {
        public TimedTextOverlayView()
        {
            InitializeComponent();
        }
    }
}
