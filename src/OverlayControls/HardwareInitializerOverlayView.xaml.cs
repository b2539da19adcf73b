using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>The view of the hardware bring-up: the device's title and the current status.</summary>
    public partial class HardwareInitializerOverlayView : UserControl
    {
        public HardwareInitializerOverlayView()
        {
            InitializeComponent();
        }
    }
}
