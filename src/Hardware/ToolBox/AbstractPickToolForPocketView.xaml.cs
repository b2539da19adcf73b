using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Interaction logic for AbstractPickToolForPocketView.xaml
    /// </summary>
    public partial class AbstractPickToolForPocketView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public AbstractPickToolForPocketView()
        {
            InitializeComponent();
        }
    }
}
