using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// View of <see cref="MultiCameraControllerVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class MultiCameraControllerView : UserControl
    {
        public MultiCameraControllerView()
        {
            InitializeComponent();
        }
    }
}
