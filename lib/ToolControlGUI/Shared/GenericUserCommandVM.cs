using System;
using System.Windows.Input;
using System.Windows.Media;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A user choice button (<see cref="IGenericUserFunction"/>) that runs an action through the
    /// display's error handler, naming <paramref name="location"/> when it fails.
    /// </summary>
    public class GenericUserCommandVM : IGenericUserFunction
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="symbol">The short text or symbol on the button.</param>
        /// <param name="description">What the button does, in words.</param>
        /// <param name="background">The button's colour.</param>
        /// <param name="action">The work of the button.</param>
        /// <param name="info">The display the button is on.</param>
        /// <param name="location">The location named when the work fails.</param>
        /// <param name="handlerType">How the work runs and how its errors are handled.</param>
        public GenericUserCommandVM(string symbol, string description, Brush background, Action action, IDisplayManagerInfo info,
            ConditionLocations location = ConditionLocations.Overlay, HandlerType handlerType = HandlerType.Default)
        {
            Symbol = symbol;
            Description = description;
            Background = background;
            Command = new AdvancedCommand(info?.ErrorHandlerFactory, location, handlerType)
            {
                ExecuteDelegate = x =>
                {
                    Log.Write($"User selected: {Description}");
                    action?.Invoke();
                }
            };
        }

        public string Symbol { get; }

        public string Description { get; }

        public Brush Background { get; }

        public ICommand Command { get; }
    }
}
