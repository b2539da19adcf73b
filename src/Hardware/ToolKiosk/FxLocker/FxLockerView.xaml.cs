using System.Windows.Controls;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    /// <summary>
    /// View of <see cref="FxLockerVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class FxLockerView : UserControl
    {
        public FxLockerView()
        {
            InitializeComponent();
        }
    }
}
