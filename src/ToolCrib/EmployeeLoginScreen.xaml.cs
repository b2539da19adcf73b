/*
 * Login screen view whose code-behind only loads its XAML.
 */
namespace ToolControlDevice.ToolCrib
{
    using System.Windows.Controls;

    public partial class EmployeeLoginScreen : UserControl
    {
        public EmployeeLoginScreen()
        {
            this.InitializeComponent();
        }
    }
}
