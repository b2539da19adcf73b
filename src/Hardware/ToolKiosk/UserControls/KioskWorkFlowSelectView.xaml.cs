using System.Windows.Controls;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// View of <see cref="KioskWorkFlowSelectVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class KioskWorkFlowSelectView : UserControl
    {
        public KioskWorkFlowSelectView()
        {
            InitializeComponent();
        }
    }
}
