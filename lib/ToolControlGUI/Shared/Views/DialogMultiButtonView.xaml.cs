using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a question with several answer buttons.</summary>
    public partial class DialogMultiButtonView : UserControl
    {
        public DialogMultiButtonView()
        {
            InitializeComponent();
        }
    }
}
