using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A button of a menu: its text, the permission it needs (unless it is always enabled), the
    /// location named when it fails, how the menu runs it, and the work it starts.
    /// </summary>
    public interface IMenuButtonProvider
    {
        /// <summary>The button's text.</summary>
        string Title { get; }

        /// <summary>The location named when the button's work fails.</summary>
        ConditionLocations Location { get; }

        /// <summary>The permission the logged-in employee needs, unless <see cref="AlwaysEnabled"/>.</summary>
        Permissions RequiredPermission { get; }

        /// <summary>Whether the button needs no permission.</summary>
        bool AlwaysEnabled { get; }

        /// <summary>Whether the menu closes once the button's work has started.</summary>
        bool CloseMenuOnStart { get; }

        /// <summary>Whether the menu runs the button's work on a worker thread (work that waits, e.g. for an elevated program).</summary>
        bool RunInBackground { get; }

        /// <summary>Starts the button's work.</summary>
        void Start();
    }
}
