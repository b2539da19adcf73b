using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>
    /// Interaction logic for DrawerFoamTrainingOverlayView.xaml
    /// </summary>
    public partial class DrawerFoamTrainingOverlayView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public DrawerFoamTrainingOverlayView()
        {
            InitializeComponent();
        }
    }
}
