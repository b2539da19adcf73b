using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a menu: its title, its buttons and Back.</summary>
    public partial class AbstractMenuView : UserControl
    {
        public AbstractMenuView()
        {
            InitializeComponent();
        }
    }
}
