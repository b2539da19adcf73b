using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Interaction logic for LogOutWarningView.xaml
    /// </summary>
    public partial class LogOutWarningView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public LogOutWarningView()
        {
            InitializeComponent();
        }
    }
}
