using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    /// <summary>
    /// Interaction logic for LockFailDialogView.xaml
    /// </summary>
    public partial class LockFailDialogView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public LockFailDialogView()
        {
            InitializeComponent();
        }
    }
}
