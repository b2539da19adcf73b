using System.Windows.Controls;

namespace ToolControlGUI.Shared.Views
{
    /// <summary>The view of a wait message.</summary>
    public partial class PleaseWaitView : UserControl
    {
        public PleaseWaitView()
        {
            InitializeComponent();
        }
    }
}
