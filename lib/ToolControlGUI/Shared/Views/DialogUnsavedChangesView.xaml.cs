using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of the unsaved-changes question.</summary>
    public partial class DialogUnsavedChangesView : UserControl
    {
        public DialogUnsavedChangesView()
        {
            InitializeComponent();
        }
    }
}
