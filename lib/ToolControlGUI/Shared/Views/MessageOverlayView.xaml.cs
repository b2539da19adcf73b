using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a message overlay (and of an error message, which has no view of its own).</summary>
    public partial class MessageOverlayView : UserControl
    {
        public MessageOverlayView()
        {
            InitializeComponent();
        }
    }
}
