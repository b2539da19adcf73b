using System.Windows.Controls;
using ToolControlSystem.Enums;

namespace ToolControlDevice.MainControls
{
    /// <summary>
    /// The main control of a toolbox or locker: the header and the device's tool list (the state
    /// manager's ToolListManager), with the way to log out below.
    /// </summary>
    public partial class ToolboxLockerMainControl : UserControl, IDeviceMainControl
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="displayLanguage">The language the control's texts are built in (the display's current one).</param>
        public ToolboxLockerMainControl(Languages displayLanguage)
        {
            DisplayLanguage = displayLanguage;
            InitializeComponent();
        }

        public Languages DisplayLanguage { get; }
    }
}
