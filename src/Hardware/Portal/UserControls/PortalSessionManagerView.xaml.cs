using System.Windows;
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Portal.UserControls
{
    /// <summary>
    /// Interaction logic for PortalSessionManagerView.xaml
    /// </summary>
    public partial class PortalSessionManagerView : UserControl
    {
        /// <summary>
        /// Code-behind only. The view defines no content.
        /// </summary>
        public PortalSessionManagerView()
        {
            InitializeComponent();
        }
    }
}
