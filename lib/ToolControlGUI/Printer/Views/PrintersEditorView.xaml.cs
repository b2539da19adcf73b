using System.Windows.Controls;

namespace ToolControlGUI.Printer.Views
{
    /// <summary>The view of the printers editor: a printer choice for each printer type of the station.</summary>
    public partial class PrintersEditorView : UserControl
    {
        public PrintersEditorView()
        {
            InitializeComponent();
        }
    }
}
