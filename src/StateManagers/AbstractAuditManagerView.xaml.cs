using System.Windows.Controls;

namespace ToolControlDevice.StateManagers
{
    /// <summary>
    /// Interaction logic for AbstractAuditManagerView.xaml
    /// </summary>
    public partial class AbstractAuditManagerView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public AbstractAuditManagerView()
        {
            InitializeComponent();
        }
    }
}
