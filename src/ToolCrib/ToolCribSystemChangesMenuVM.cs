/*
 * Builds the tool crib System Changes menu with a single entry for changing the dashboard tab,
 * which asks for an admin login before the dashboard editor overlay opens.
 */
namespace ToolControlDevice.ToolCrib
{
    using System.Data.Common;
    using ToolControlDevice.OverlayControls;
    using ToolControlGUI;
    using ToolControlGUI.AdminClient;
    using ToolControlGUI.ServiceInterface;
    using ToolControlGUI.Shared;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.LocalizedEnums;
    using ToolControlSystem.LocalizedText;
    using ToolControlSystem.Wcf;
    using ToolControlDatabase;
    using ToolControlDatabase.Getters;

    public class ToolCribSystemChangesMenuVM: AbstractDeviceMenuVM
    {
        public ToolCribSystemChangesMenuVM(IDeviceInfo info)
            : base(info, GUIStrings.SystemChanges)
        {
            // The item's text joins the localized Change label to the dashboard tab name; choosing
            // it goes through ForceLoginBeforeLaunch.
            this.mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Change + ": " + EnumStrings.HotLinkTargetTypes_DashboardTab,
                () => { this.ForceLoginBeforeLaunch(this.LaunchDashboardEditor); }, ConditionLocations.SystemChanges_ChangeDash_InTCApp));
        }

        private void LaunchDashboardEditor()
        {
            // A null Editing string falls back to an empty overlay title.
            new StandardOverlayVM(this.mDeviceInfo, GUIStrings.Editing ?? "",new AdminDashboardCustomEditorVM(this.mDeviceInfo)).Launch();
        }

        private void ForceLoginBeforeLaunch(System.Action postLogInAction)
        {
            // The action is wrapped in a null-safe call before it is handed to the login check, so
            // a null action is tolerated.
            ServiceHelper.AdminLoginCheck(Info, ConditionLocations.SystemChanges_LogIn_InTCApp, () => { postLogInAction?.Invoke(); });
        }
    }
}
