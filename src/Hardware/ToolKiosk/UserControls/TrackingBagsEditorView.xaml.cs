using System.Windows.Controls;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// View of <see cref="TrackingBagsEditorVM"/>; the code-behind only loads the XAML.
    /// </summary>
    public partial class TrackingBagsEditorView : UserControl
    {
        public TrackingBagsEditorView()
        {
            InitializeComponent();
        }
    }
}
