using System;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A menu button that runs an action: with a required permission (checked by the menu unless
    /// the check is bypassed) or without one (always enabled).
    /// </summary>
    public class MainMenuItem : IMenuButtonProvider
    {
        private readonly Action mAction;

        //---------------------------------------------------------------------------------------------
        /// <param name="title">The button's text.</param>
        /// <param name="requiredPermission">The permission the logged-in employee needs.</param>
        /// <param name="action">The work the button starts.</param>
        /// <param name="location">The location named when the work fails.</param>
        /// <param name="closeMenuOnStart">Whether the menu closes once the work has started.</param>
        /// <param name="runInBackground">Whether the work runs on a worker thread.</param>
        /// <param name="bypassPermissionCheck">Whether the button is enabled without the permission.</param>
        public MainMenuItem(string title, Permissions requiredPermission, Action action, ConditionLocations location,
            bool closeMenuOnStart = false, bool runInBackground = false, bool bypassPermissionCheck = false)
        {
            Title = title;
            RequiredPermission = requiredPermission;
            mAction = action;
            Location = location;
            CloseMenuOnStart = closeMenuOnStart;
            RunInBackground = runInBackground;
            AlwaysEnabled = bypassPermissionCheck;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A button that needs no permission (always enabled).</summary>
        /// <param name="title">The button's text.</param>
        /// <param name="action">The work the button starts.</param>
        /// <param name="location">The location named when the work fails.</param>
        /// <param name="closeMenuOnStart">Whether the menu closes once the work has started.</param>
        /// <param name="runInBackground">Whether the work runs on a worker thread.</param>
        /// <param name="bypassPermissionCheck">Kept for symmetry with the other form; the button needs no permission anyway.</param>
        public MainMenuItem(string title, Action action, ConditionLocations location = ConditionLocations.Overlay,
            bool closeMenuOnStart = false, bool runInBackground = false, bool bypassPermissionCheck = true)
        {
            Title = title;
            mAction = action;
            Location = location;
            CloseMenuOnStart = closeMenuOnStart;
            RunInBackground = runInBackground;
            AlwaysEnabled = true;
        }

        public string Title { get; }

        public ConditionLocations Location { get; }

        public Permissions RequiredPermission { get; }

        public bool AlwaysEnabled { get; }

        public bool CloseMenuOnStart { get; }

        public bool RunInBackground { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the button's action on the calling thread; its exceptions reach the caller.</summary>
        public void Start()
        {
            mAction?.Invoke();
        }

        //---------------------------------------------------------------------------------------------
        public override string ToString() => Title;
    }
}
