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
        /// Code-behind only loads the XAML; behaviour lives in PortalSessionManagerVM.
        /// </summary>
        public PortalSessionManagerView()
        {
            InitializeComponent();
        }
    }
}
