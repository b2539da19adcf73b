using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>The access screen that asks for a login or a badge scan: its message.</summary>
    public partial class AltLogInAccessView : UserControl
    {
        public AltLogInAccessView()
        {
            InitializeComponent();
        }
    }
}
