/*
 * Code-behind for the lock diagnostics view; only loads its XAML.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public partial class LockDiagnosticsView : UserControl
{
    public LockDiagnosticsView()
    {
        InitializeComponent();
    }
}
}
