/*
 * Code-behind for the colour tag training confirmation view; its constructor only loads the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    /// <summary>
    /// Interaction logic for ColorTagTrainingConfirmView.xaml
    /// </summary>
    public partial class ColorTagTrainingConfirmView : UserControl
    {
        public ColorTagTrainingConfirmView()
        {
            InitializeComponent();
        }
    }
}
