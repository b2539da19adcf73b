using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.Pockets
{
    /// <summary>
    /// Interaction logic for VisualizedSignatureView.xaml
    /// </summary>
    public partial class VisualizedSignatureView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public VisualizedSignatureView()
        {
            InitializeComponent();
        }
    }
}
