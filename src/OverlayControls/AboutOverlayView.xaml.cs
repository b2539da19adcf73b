using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>The About screen: software version, device, licence and the device's tool.</summary>
    public partial class AboutOverlayView : UserControl
    {
        public AboutOverlayView()
        {
            InitializeComponent();
        }
    }
}
