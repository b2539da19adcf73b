using System.Windows.Controls;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// View of <see cref="ToolKioskToolListViewVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class ToolKioskToolListViewView : UserControl
    {
        public ToolKioskToolListViewView()
        {
            InitializeComponent();
        }
    }
}
