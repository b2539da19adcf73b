using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>The battery details: each battery's charge, the selected battery's details and the replace mode.</summary>
    public partial class BatteryDetailsOverlayView : UserControl
    {
        public BatteryDetailsOverlayView()
        {
            InitializeComponent();
        }
    }
}
