using System.Windows.Controls;

namespace ToolControlDevice.MainControls
{
    /// <summary>
    /// The top bar of a device's main control: where the device is, who is logged in, whether the
    /// service is reached, and the battery, logout and menu buttons of the device's state manager.
    /// </summary>
    public partial class DeviceHeaderView : UserControl
    {
        //---------------------------------------------------------------------------------------------
        public DeviceHeaderView()
        {
            InitializeComponent();
        }
    }
}
