using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public partial class ToolboxIndicator : UserControl
    {
        public ToolboxIndicator()
        {
            // The drawer items are filled in by whatever sets the ItemsControl's source.
            InitializeComponent();
        }
    }
}
