using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>The screen behind the join's credential and service entry prompts.</summary>
    public partial class DeviceJoinServiceInfoEntryView : UserControl
    {
        public DeviceJoinServiceInfoEntryView()
        {
            InitializeComponent();
        }
    }
}
