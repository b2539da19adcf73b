using System.Windows.Controls;
using ToolControlSystem.Enums;

namespace ToolControlDevice.MainControls
{
    /// <summary>
    /// The main control of a portal: the header, the device status and the dashboard (the state
    /// manager's WidgetManager), each shown by the view of its view model.
    /// </summary>
    public partial class PortalMainControl : UserControl, IDeviceMainControl
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="displayLanguage">The language the control's texts are built in (the display's current one).</param>
        public PortalMainControl(Languages displayLanguage)
        {
            DisplayLanguage = displayLanguage;
            InitializeComponent();
        }

        public Languages DisplayLanguage { get; }
    }
}
