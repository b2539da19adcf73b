/*
 * Code-behind for the locker indicator control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public partial class LockerIndicator : UserControl
    {
        public LockerIndicator()
        {
            InitializeComponent();
        }
    }
}
