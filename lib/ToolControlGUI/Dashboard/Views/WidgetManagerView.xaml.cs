using System.Windows.Controls;

namespace ToolControlGUI.Dashboard.Views
{
    /// <summary>The view of a display's dashboard (WidgetManagerVM): its customizations while it is selected.</summary>
    public partial class WidgetManagerView : UserControl
    {
        public WidgetManagerView()
        {
            InitializeComponent();
        }
    }
}
