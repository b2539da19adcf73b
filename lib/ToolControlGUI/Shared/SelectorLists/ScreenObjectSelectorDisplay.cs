using System;
using System.Drawing;
using System.Windows.Input;
using Common;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlGUI.Shared.SelectorLists
{
    /// <summary>
    /// A button of a button list: the choice it stands for (id and text), the command it runs when
    /// pressed (with the button itself as the parameter), an optional group name and long text, an
    /// optional colour (legend entries), and whether it is shown and compact.
    /// </summary>
    public class ScreenObjectSelectorDisplay : NotifyPropertyChangedBase, IScreenObject
    {
        private bool mIsVisible = true;

        //---------------------------------------------------------------------------------------------
        /// <param name="screenObject">The choice the button stands for.</param>
        /// <param name="command">Run with the button as parameter when it is pressed; null for a button that only shows.</param>
        /// <param name="message">What the button gives back the moment it is pressed.</param>
        /// <param name="isCompact">Whether the button is drawn small (drawer numbers, legend entries).</param>
        /// <param name="name">The name of the group of buttons it belongs to.</param>
        /// <param name="longName">The full text of the button (its tool tip and log text).</param>
        public ScreenObjectSelectorDisplay(IScreenObject screenObject, ICommand command, ImmediateFeedback? message = null,
            bool isCompact = false, string name = null, string longName = null)
        {
            ScreenObject = screenObject;
            Command = command;
            Message = message ?? ImmediateFeedback.None;
            IsCompact = isCompact;
            Name = name;
            LongName = longName ?? screenObject?.DisplayName;
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="displayName">The button's text.</param>
        /// <param name="action">Run (through the error handler) when the button is pressed; null for a button that only shows.</param>
        /// <param name="errorHandlerFactory">The error handler of the display the button is on.</param>
        /// <param name="color">The button's colour (a legend entry's colour).</param>
        /// <param name="isCompact">Whether the button is drawn small.</param>
        public ScreenObjectSelectorDisplay(string displayName, Action action, IErrorHandlerFactory errorHandlerFactory,
            Color? color = null, bool isCompact = false)
            : this(new NameId(NameId.None, displayName), action == null ? null : new AdvancedCommand(errorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                ExecuteDelegate = x => action()
            }, null, isCompact)
        {
            Color = color;
        }

        /// <summary>The choice the button stands for.</summary>
        public IScreenObject ScreenObject { get; }

        public int Id => ScreenObject?.Id ?? NameId.None;

        public string DisplayName => ScreenObject?.DisplayName ?? string.Empty;

        /// <summary>The command run when the button is pressed; its parameter is the button.</summary>
        public ICommand Command { get; }

        public ImmediateFeedback Message { get; }

        public bool IsCompact { get; }

        /// <summary>The name of the group the button belongs to; null when none.</summary>
        public string Name { get; }

        /// <summary>The full text of the button.</summary>
        public string LongName { get; }

        /// <summary>The button's colour; null for the standard colour.</summary>
        public Color? Color { get; }

        /// <summary>The colour as "#RRGGBB" for the view; null for the standard colour.</summary>
        public string ColorText => Color.HasValue ? $"#{Color.Value.R:X2}{Color.Value.G:X2}{Color.Value.B:X2}" : null;

        /// <summary>Whether the button is shown.</summary>
        public bool IsVisible
        {
            get => mIsVisible;
            set
            {
                mIsVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        //---------------------------------------------------------------------------------------------
        public override string ToString() => LongName ?? DisplayName;
    }
}
