using System.Windows.Controls;

namespace ToolControlGUI.Tools.Views
{
    /// <summary>The view of the tool overlay (CommitToolOverlayVM) with its tool change screen.</summary>
    public partial class CommitToolOverlayView : UserControl
    {
        public CommitToolOverlayView()
        {
            InitializeComponent();
        }
    }
}
