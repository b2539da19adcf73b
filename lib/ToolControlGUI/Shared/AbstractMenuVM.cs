using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A menu overlay: a title and a set of buttons (<see cref="IMenuButtonProvider"/>). A pressed
    /// button that <see cref="MenuOptionSelectCommandCanExecute"/> allows has its work run through
    /// the display's error handling (on a worker thread when the button asks for it); a button that
    /// closes the menu finishes it once its work has started. Subclasses fill
    /// <see cref="mMenuOptionsCollection"/> (or replace it, raising a change of
    /// <see cref="MenuOptionsCollection"/>) and may restrict the buttons.
    /// </summary>
    public abstract class AbstractMenuVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>The buttons shown.</summary>
        protected IList<IMenuButtonProvider> mMenuOptionsCollection = new ObservableCollection<IMenuButtonProvider>();

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the menu is shown on.</param>
        /// <param name="title">The menu's title.</param>
        protected AbstractMenuVM(IDisplayManagerInfo info, string title)
            : base(title, info)
        {
            MenuOptionSelectCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay)
            {
                CanExecuteDelegate = x => x is IMenuButtonProvider option && !IsFinished && MenuOptionSelectCommandCanExecute(option),
                ExecuteDelegate = x => SelectOption(x as IMenuButtonProvider)
            };
        }

        /// <summary>The buttons shown (bound by the view).</summary>
        public IList<IMenuButtonProvider> MenuOptionsCollection => mMenuOptionsCollection;

        /// <summary>Runs the button given as parameter.</summary>
        public ICommand MenuOptionSelectCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the button can be pressed; by default every button can.</summary>
        protected virtual bool MenuOptionSelectCommandCanExecute(IMenuButtonProvider option)
        {
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the button's work, then closes the menu when the button asks for it.</summary>
        private void SelectOption(IMenuButtonProvider option)
        {
            if (option == null || IsFinished)
            {
                return;
            }
            Log.Write($"Menu {UserInstructions}: {option.Title}");
            if (option.RunInBackground)
            {
                ThreadHelper.BackgroundTaskWithDisplayHandler(option.Location, Info, option.Start);
            }
            else
            {
                ExceptionHelper.ExceptionDisplayHandler(option.Location, Info, option.Start);
            }
            if (option.CloseMenuOnStart)
            {
                HardCancel(OverlayFinishTypes.OperationCompleted);
            }
        }
    }
}
