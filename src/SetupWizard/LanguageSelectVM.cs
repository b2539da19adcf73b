/*
 * Overlay view model for picking the GUI language. Every value of the Languages enum is offered.
 * Choosing a new one switches the GUI culture at once, so UserPrompt is read again in the new
 * language.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.SetupWizard
{
    public class LanguageSelectVM : AbstractOverlayVM
    {
        #region instance data
        private Languages mSelectedLanguage;
        #endregion

        #region constructor
        public LanguageSelectVM(Languages initialSelection, IDisplayManagerInfo info)
            : base(info)
        {
            mSelectedLanguage = initialSelection;
            // Cast is deferred, so each enumeration of AvailableLanguages converts the array that
            // GetValues built once here.
            AvailableLanguages = System.Enum.GetValues(typeof(Languages)).Cast<Languages>();
        }

        #endregion

        #region properties

        public string UserPrompt
        {
            get { return GUIStrings.LanguageSelectPrompt; }
        }
        
        public Languages SelectedLanguage
        {
            get { return mSelectedLanguage; }
            set
            {
                if (mSelectedLanguage != value)
                {
                    mSelectedLanguage = value;
                    // The culture is changed only when the value actually differs.
                    ThreadHelper.SetGuiCulture(mSelectedLanguage);
                }
              

                // Both notifications are raised even when the value is unchanged. Raising
                // UserPrompt makes bindings fetch the prompt again under the current culture.
                OnPropertyChanged("SelectedLanguage");
                OnPropertyChanged("UserPrompt");
            }
        }

        public IEnumerable<Languages> AvailableLanguages { get; }

        #endregion
    }
}
