using System.Windows.Controls;

namespace ToolControlGUI.Tools.IssuedTools.Views
{
    /// <summary>The view of a custody transfer (CustodyBulkTransferVM).</summary>
    public partial class CustodyBulkTransferView : UserControl
    {
        public CustodyBulkTransferView()
        {
            InitializeComponent();
        }
    }
}
