/*
 * Code-behind for the image-with-prompt view; it only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// Interaction logic for DeviceImageWithPromptView.xaml
    /// </summary>
    public partial class DeviceImageWithPromptView : UserControl
    {
        public DeviceImageWithPromptView()
        {
            InitializeComponent();
        }
    }
}
