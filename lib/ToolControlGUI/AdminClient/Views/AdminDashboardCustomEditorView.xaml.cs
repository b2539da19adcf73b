using System.Windows.Controls;

namespace ToolControlGUI.AdminClient.Views
{
    /// <summary>The view of the dashboard editor's body (AdminDashboardCustomEditorVM).</summary>
    public partial class AdminDashboardCustomEditorView : UserControl
    {
        public AdminDashboardCustomEditorView()
        {
            InitializeComponent();
        }
    }
}
