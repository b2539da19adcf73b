using System.Windows.Controls;

namespace ToolControlDevice.MainControls
{
    /// <summary>
    /// A device's tool list (an AbstractToolDisplayListVM): each tool opens its editor; search,
    /// the switch between the employee's and all tools, and the device's status below.
    /// </summary>
    public partial class DeviceToolListView : UserControl
    {
        //---------------------------------------------------------------------------------------------
        public DeviceToolListView()
        {
            InitializeComponent();
        }
    }
}
