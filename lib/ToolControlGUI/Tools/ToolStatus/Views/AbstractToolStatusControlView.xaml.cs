using System.Windows.Controls;

namespace ToolControlGUI.Tools.ToolStatus.Views
{
    /// <summary>The view of a status editor (any AbstractToolStatusControlVM): the statuses shown, each with a Clear button, and the status types that can be given.</summary>
    public partial class AbstractToolStatusControlView : UserControl
    {
        public AbstractToolStatusControlView()
        {
            InitializeComponent();
        }
    }
}
