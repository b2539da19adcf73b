using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a foam file confirmation: the question, each drawer's foam layout, Accept and Cancel.</summary>
    public partial class FoamFileConfirmView : UserControl
    {
        public FoamFileConfirmView()
        {
            InitializeComponent();
        }
    }
}
