using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public partial class ToolboxIndicator : UserControl
    {
        public ToolboxIndicator()
        {
            // The drawer items are the DataContext's DrawerStates (a DrawerStateMonitor).
            InitializeComponent();
        }
    }
}
