/*
 * Code-behind for the toolbox height selector view; its constructor only loads the XAML-defined
 * layout.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    /// <summary>
    /// Interaction logic for ToolboxHeightSelectorView.xaml
    /// </summary>
    public partial class ToolboxHeightSelectorView : UserControl
    {
        public ToolboxHeightSelectorView()
        {
            InitializeComponent();
        }
    }
}
