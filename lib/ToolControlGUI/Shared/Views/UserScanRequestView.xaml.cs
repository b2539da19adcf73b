using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a scan request.</summary>
    public partial class UserScanRequestView : UserControl
    {
        public UserScanRequestView()
        {
            InitializeComponent();
        }
    }
}
