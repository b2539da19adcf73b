using System.Windows.Controls;

namespace ToolControlDevice.Hardware.ToolKiosk.Configuration
{
    /// <summary>
    /// View of <see cref="FxConfigurationSelectVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class FxConfigurationSelectView : UserControl
    {
        public FxConfigurationSelectView()
        {
            InitializeComponent();
        }
    }
}
