using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Interaction logic for ToolboxAuditView.xaml
    /// </summary>
    public partial class ToolboxAuditView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public ToolboxAuditView()
        {
            InitializeComponent();
        }
    }
}
