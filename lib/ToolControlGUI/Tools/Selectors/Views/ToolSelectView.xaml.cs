using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ToolControlGUI.Tools.Selectors.Views
{
    /// <summary>The view of an item picker (ToolSelectVM): the items offered and the items picked; a tap runs the item's edit command.</summary>
    public partial class ToolSelectView : UserControl
    {
        public ToolSelectView()
        {
            InitializeComponent();
        }

        //---------------------------------------------------------------------------------------------
        private void OnNotSelectedItemTapped(object sender, MouseButtonEventArgs e)
        {
            RunItemCommand("EditNotSelectedInstanceCommand", (sender as FrameworkElement)?.DataContext);
        }

        //---------------------------------------------------------------------------------------------
        private void OnSelectedItemTapped(object sender, MouseButtonEventArgs e)
        {
            RunItemCommand("EditSelectedInstanceCommand", (sender as FrameworkElement)?.DataContext);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the picker's command of that name (a property of the generic picker) on the item.</summary>
        private void RunItemCommand(string commandName, object item)
        {
            if (DataContext?.GetType().GetProperty(commandName)?.GetValue(DataContext) is ICommand command && command.CanExecute(item))
            {
                command.Execute(item);
            }
        }
    }
}
