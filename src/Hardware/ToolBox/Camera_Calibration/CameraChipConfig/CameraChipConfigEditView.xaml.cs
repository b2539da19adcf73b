/*
 * Code-behind for the camera chip configuration view; it only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration.CameraChipConfig
{
    public partial class CameraChipConfigEditView : UserControl
    {
        public CameraChipConfigEditView()
        {
            this.InitializeComponent();
        }
    }
}
