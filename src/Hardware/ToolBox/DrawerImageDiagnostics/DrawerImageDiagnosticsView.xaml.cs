/*
 * Code-behind for the drawer image diagnostics view, which only loads its XAML-defined components.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.DrawerImageDiagnostics
{
    /// <summary>
    /// Interaction logic for DrawerImageDiagnosticsView.xaml
    /// </summary>
    public partial class DrawerImageDiagnosticsView : UserControl
    {
        public DrawerImageDiagnosticsView()
        {
            InitializeComponent();
        }
    }
}
