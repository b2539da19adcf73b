using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.DrawerImageDiagnostics
{
    /// <summary>
    /// Interaction logic for DrawerRoiCorrectionView.xaml
    /// </summary>
    public partial class DrawerRoiCorrectionView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public DrawerRoiCorrectionView()
        {
            InitializeComponent();
        }
    }
}
