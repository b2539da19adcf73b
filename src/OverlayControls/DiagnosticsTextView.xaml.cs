using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>A diagnostics text (e.g. the locker's RFID reader info): its message.</summary>
    public partial class DiagnosticsTextView : UserControl
    {
        public DiagnosticsTextView()
        {
            InitializeComponent();
        }
    }
}
