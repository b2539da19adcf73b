using System.Windows.Controls;

namespace ToolControlGUI.Tools.Verifications.Views
{
    /// <summary>The view of a verification question (VerificationOverlayVM).</summary>
    public partial class VerificationOverlayView : UserControl
    {
        public VerificationOverlayView()
        {
            InitializeComponent();
        }
    }
}
