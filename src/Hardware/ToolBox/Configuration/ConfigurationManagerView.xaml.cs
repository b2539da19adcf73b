using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigurationManagerView.xaml
    /// </summary>
    public partial class ConfigurationManagerView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public ConfigurationManagerView()
        {
            InitializeComponent();
        }
    }
}
