using System.Windows.Controls;

namespace ToolControlDevice.SetupWizard
{
    /// <summary>The language choice: the prompt and the languages.</summary>
    public partial class LanguageSelectView : UserControl
    {
        public LanguageSelectView()
        {
            InitializeComponent();
        }
    }
}
