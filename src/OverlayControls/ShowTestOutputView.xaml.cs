using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>The output of a test (network, wireless) with its refresh.</summary>
    public partial class ShowTestOutputView : UserControl
    {
        public ShowTestOutputView()
        {
            InitializeComponent();
        }
    }
}
