/*
 * Menu entry that opens a protected action behind the alternate-login permission check instead of
 * launching it directly.
 */
using System;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>
    /// Each click constructs a new AltLogInAccessVM, so launch state and captured employees never
    /// carry over from one use to the next.
    /// </summary>
    public class MenuItemWrappedAccess : ToolControlGUI.Shared.MainMenuItem
    {
        /// <summary>
        /// Single-permission form; it wraps the permission in a one-element array for the any-of
        /// constructor.
        /// </summary>
        public MenuItemWrappedAccess(string title, IDeviceInfo info, ToolControlSystem.Enums.Permissions requiredPermission, ToolControlSystem.Enums.ConditionLocations location, Action<Action<object>> accessActionWithCallback, Func<ToolControlSystem.ConditionInfo> precheckCall = null)
            : this(title, info, new[] { requiredPermission }, location, accessActionWithCallback, precheckCall)
        {
        }

        /// <summary>An entry that any one of <paramref name="anyOfPermissions"/> opens.</summary>
        public MenuItemWrappedAccess(string title, IDeviceInfo info, ToolControlSystem.Enums.Permissions[] anyOfPermissions, ToolControlSystem.Enums.ConditionLocations location, Action<Action<object>> accessActionWithCallback, Func<ToolControlSystem.ConditionInfo> precheckCall = null)
            : base(title, () => new AltLogInAccessVM(title, info, anyOfPermissions, cb => accessActionWithCallback(cb), precheckCall).Launch(), location)
        {
        }
    }
}
