using System.Windows.Controls;

namespace ToolControlDevice.ITNetworking
{
    /// <summary>
    /// Interaction logic for WirelessNetworkView.xaml
    /// </summary>
    public partial class WirelessNetworkView : UserControl
    {
        /// <summary>
        /// Code-behind only; the view has no logic of its own.
        /// </summary>
        public WirelessNetworkView()
        {
            InitializeComponent();
        }
    }
}
