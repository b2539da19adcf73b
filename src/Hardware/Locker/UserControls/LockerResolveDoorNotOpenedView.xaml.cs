using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public partial class LockerResolveDoorNotOpenedView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; behaviour lives in LockerResolveDoorNotOpenedVM.
        /// </summary>
        public LockerResolveDoorNotOpenedView()
        {
            InitializeComponent();
        }
    }
}
