using System.Windows.Controls;
using ToolControlSystem.Enums;

namespace ToolControlDevice.MainControls
{
    /// <summary>
    /// The main control of a tool crib: the header, the crib's instructions and its screen — the
    /// attendant's home (scan a badge, the crib's tools, administration), an employee's session
    /// (the session's tools and its commit) or the administration mode.
    /// </summary>
    public partial class ToolCribMainControl : UserControl, IDeviceMainControl
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="displayLanguage">The language the control's texts are built in (the display's current one).</param>
        public ToolCribMainControl(Languages displayLanguage)
        {
            DisplayLanguage = displayLanguage;
            InitializeComponent();
        }

        public Languages DisplayLanguage { get; }
    }
}
