using System.Windows.Controls;

namespace ToolControlDevice.Hardware.ToolKiosk.Configuration
{
    /// <summary>
    /// View of <see cref="FxLatchAssignerVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class FxLatchAssignerView : UserControl
    {
        public FxLatchAssignerView()
        {
            InitializeComponent();
        }
    }
}
