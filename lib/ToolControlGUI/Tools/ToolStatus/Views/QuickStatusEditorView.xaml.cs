using System.Windows.Controls;

namespace ToolControlGUI.Tools.ToolStatus.Views
{
    /// <summary>The view of the quick status editor's body (QuickStatusEditorVM).</summary>
    public partial class QuickStatusEditorView : UserControl
    {
        public QuickStatusEditorView()
        {
            InitializeComponent();
        }
    }
}
