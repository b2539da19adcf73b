using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a two-answer dialog.</summary>
    public partial class DialogOverlayView : UserControl
    {
        public DialogOverlayView()
        {
            InitializeComponent();
        }
    }
}
