using System.Windows.Controls;

namespace ToolControlGUI.AdminClient
{
    /// <summary>The view of an administration tab that shows a tree of locations (a <see cref="Locations.LocationsManager"/>).</summary>
    public partial class BasicScreenTree : UserControl
    {
        public BasicScreenTree()
        {
            InitializeComponent();
        }
    }
}
