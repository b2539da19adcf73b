using System.Windows.Controls;

namespace ToolControlGUI.Locations.Views
{
    /// <summary>The view of a location picker (<see cref="ToolControlGUI.Locations.LocationTreePickerOverlayVM"/>).</summary>
    public partial class LocationTreePickerOverlayView : UserControl
    {
        public LocationTreePickerOverlayView()
        {
            InitializeComponent();
        }
    }
}
