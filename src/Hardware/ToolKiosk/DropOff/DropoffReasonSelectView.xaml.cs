using System.Windows.Controls;

namespace ToolControlDevice.Hardware.ToolKiosk.DropOff
{
    /// <summary>
    /// View of <see cref="DropoffReasonSelectVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class DropoffReasonSelectView : UserControl
    {
        public DropoffReasonSelectView()
        {
            InitializeComponent();
        }
    }
}
