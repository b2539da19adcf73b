using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Locker
{
    public partial class AuditLockerConfirmOverlayView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; behaviour lives in AuditLockerConfirmOverlayVM.
        /// </summary>
        public AuditLockerConfirmOverlayView()
        {
            InitializeComponent();
        }
    }
}
