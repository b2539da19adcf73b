using System.Windows.Controls;

namespace ToolControlGUI.AdminClient
{
    /// <summary>The view of an administration tab that lists records (an <see cref="AbstractAdminTabItemVM"/>).</summary>
    public partial class BasicScreen : UserControl
    {
        public BasicScreen()
        {
            InitializeComponent();
        }
    }
}
