using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The button of a user choice (<see cref="GenericUserCommandVM"/>): its symbol and description, in its colour.</summary>
    public partial class GenericUserCommandView : UserControl
    {
        public GenericUserCommandView()
        {
            InitializeComponent();
        }
    }
}
