using System.Windows.Controls;

namespace ToolControlGUI.Tools.Views
{
    /// <summary>The view of an edit of many tools while it runs (MassToolEditUpdater).</summary>
    public partial class MassToolEditUpdaterView : UserControl
    {
        public MassToolEditUpdaterView()
        {
            InitializeComponent();
        }
    }
}
