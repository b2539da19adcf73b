using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Common;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared.SelectorButtons
{
    /// <summary>
    /// A question with any number of answer buttons (<see cref="ScreenObjectSelectorDisplay"/>).
    /// Pressing one closes the dialog and then runs that button's command (with the button as
    /// parameter); only the first press counts. The dialog has no cancel of its own: its answers
    /// are the buttons. Closed without a press (the display clearing its overlays), it runs none.
    /// </summary>
    public class DialogMultiButtonVM : AbstractOverlayVM
    {
        private int mAnswered;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the dialog is shown on.</param>
        /// <param name="message">The question.</param>
        /// <param name="buttons">The answers, in the order shown.</param>
        public DialogMultiButtonVM(IDisplayManagerInfo info, string message, List<ScreenObjectSelectorDisplay> buttons)
            : base(info)
        {
            Message = message;
            Buttons = (buttons ?? new List<ScreenObjectSelectorDisplay>()).ToList();
            ButtonPressCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && x is ScreenObjectSelectorDisplay button && button.IsVisible,
                ExecuteDelegate = x => Press(x as ScreenObjectSelectorDisplay)
            };
        }

        public string Message { get; }

        /// <summary>The answer buttons.</summary>
        public IReadOnlyList<ScreenObjectSelectorDisplay> Buttons { get; }

        /// <summary>Answers with the button given as parameter.</summary>
        public ICommand ButtonPressCommand { get; }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            Log.Write($"Dialog: {Message} [{string.Join(" / ", Buttons.Select(b => b.DisplayName))}]");
            Info?.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AttentionNeeded2));
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The answers are the buttons: the dialog cannot be cancelled.</summary>
        protected override bool CancelCommandCanExecute()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        private void Press(ScreenObjectSelectorDisplay button)
        {
            if (button == null || Interlocked.Exchange(ref mAnswered, 1) != 0)
            {
                return;
            }
            Log.Write($"Dialog answer: {button}");
            HardCancel(OverlayFinishTypes.OperationCompleted);
            // The answer is given: the button's command runs even while this press keeps the display busy.
            button.Command?.Execute(button);
        }
    }
}
