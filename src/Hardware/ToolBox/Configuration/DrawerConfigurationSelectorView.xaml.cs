/*
 * Code-behind for the drawer configuration selector view; its constructor only loads the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    /// <summary>
    /// Interaction logic for DrawerConfigurationSelectorView.xaml
    /// </summary>
    public partial class DrawerConfigurationSelectorView : UserControl
    {
        public DrawerConfigurationSelectorView()
        {
            InitializeComponent();
        }
    }
}
