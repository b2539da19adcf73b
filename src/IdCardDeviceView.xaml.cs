/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ToolControlDevice;

public partial class IdCardDeviceView : UserControl
{
    public IdCardDeviceView()
    {
        InitializeComponent();
    }
}
