using System.Windows.Input;
using System.Windows.Media;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A button a screen offers for the user's own choice (e.g. Yes/No beside a tool locator): a
    /// short symbol, a description, its colour and the command it runs.
    /// </summary>
    public interface IGenericUserFunction
    {
        /// <summary>The short text or symbol on the button.</summary>
        string Symbol { get; }

        /// <summary>What the button does, in words.</summary>
        string Description { get; }

        /// <summary>The button's colour.</summary>
        Brush Background { get; }

        /// <summary>The work of the button.</summary>
        ICommand Command { get; }
    }
}
