using System.Windows.Controls;
using ToolControlSystem.Enums;

namespace ToolControlDevice.MainControls
{
    /// <summary>
    /// The main control of a tool kiosk: the header, the kiosk's instructions, its door layout
    /// (FxLocContentVM) and its tool list, each shown by the view of its view model.
    /// </summary>
    public partial class KioskMainControl : UserControl, IDeviceMainControl
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="displayLanguage">The language the control's texts are built in (the display's current one).</param>
        public KioskMainControl(Languages displayLanguage)
        {
            DisplayLanguage = displayLanguage;
            InitializeComponent();
        }

        public Languages DisplayLanguage { get; }
    }
}
