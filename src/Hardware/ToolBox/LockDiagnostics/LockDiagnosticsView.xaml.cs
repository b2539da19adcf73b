using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.LockDiagnostics
{
    /// <summary>
    /// Interaction logic for LockDiagnosticsView.xaml
    /// </summary>
    public partial class LockDiagnosticsView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public LockDiagnosticsView()
        {
            InitializeComponent();
        }
    }
}
