using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a selector list: a page of choices, paging, and Finish/Cancel.</summary>
    public partial class MultiItemSelectView : UserControl
    {
        public MultiItemSelectView()
        {
            InitializeComponent();
        }
    }
}
