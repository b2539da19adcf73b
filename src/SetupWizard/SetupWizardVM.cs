/*
 * A view model with only an empty constructor, holding no state or behavior.
 */
using ToolControlSystem;

namespace ToolControlDevice.SetupWizard
{
    public class SetupWizardVM
    {
        #region constructor
        public SetupWizardVM()
        {
        }
        #endregion
    }
}
