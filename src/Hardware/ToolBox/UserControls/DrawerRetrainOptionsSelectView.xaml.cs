using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    /// <summary>
    /// Interaction logic for DrawerRetrainOptionsSelectView.xaml
    /// </summary>
    public partial class DrawerRetrainOptionsSelectView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public DrawerRetrainOptionsSelectView()
        {
            InitializeComponent();
        }
    }
}
