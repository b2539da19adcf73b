using System.Windows.Controls;

namespace ToolControlGUI.PersonalTools.Views
{
    /// <summary>The view of the personal tools editor's body (PersonalToolsEditorVM).</summary>
    public partial class PersonalToolsEditorView : UserControl
    {
        public PersonalToolsEditorView()
        {
            InitializeComponent();
        }
    }
}
