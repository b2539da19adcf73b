using System;
using Common;
using ToolControlDevice.ITNetworking;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>
    /// The device's main menu (the menu button of the main screen): the device's own system
    /// changes and troubleshooting menus (given by its hardware), its audit when it has one, the IT
    /// menu, About, and restart and shutdown of the device. The submenus check permissions item by
    /// item; audit, restart and shutdown need the logged-in employee's permission.
    /// </summary>
    public class MainMenuVM : AbstractDeviceMenuVM
    {
        private readonly IMediator mMediator;

        //---------------------------------------------------------------------------------------------
        /// <param name="mediator">The device.</param>
        /// <param name="systemChangesMenuProvider">Opens the device's system changes menu; null when it has none.</param>
        /// <param name="troubleshootingMenuProvider">Opens the device's troubleshooting menu; null when it has none.</param>
        public MainMenuVM(IMediator mediator, Action systemChangesMenuProvider, Action troubleshootingMenuProvider)
            : base(mediator, GUIStrings.MainMenu)
        {
            mMediator = mediator;

            if (systemChangesMenuProvider != null)
            {
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.SystemChanges, systemChangesMenuProvider, ConditionLocations.___0332_CouldntOpenSubMenu));
            }

            if (troubleshootingMenuProvider != null)
            {
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Troubleshooting, troubleshootingMenuProvider, ConditionLocations.___0332_CouldntOpenSubMenu));
            }

            if (mediator.HardwareLayer?.SupportsAudit == true)
            {
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Audit, Permissions.Device_DeviceAuditApproval, StartAudit,
                    ConditionLocations.MainMenuAudit, closeMenuOnStart: true));
            }

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.ITMenu, () => new ITControlsMenuVM(mediator).Launch(), ConditionLocations.___0332_CouldntOpenSubMenu));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.About, () => new AboutOverlayVM(mediator).Launch(), ConditionLocations.___0332_CouldntOpenSubMenu));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Restart, Permissions.Maintenance,
                () => ConfirmShutdown(ShutdownTypes.Restart, GUIStrings.Restart), ConditionLocations.MainMenuShutdown));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Shutdown, Permissions.Maintenance,
                () => ConfirmShutdown(ShutdownTypes.Shutdown, GUIStrings.Shutdown), ConditionLocations.MainMenuShutdown));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts the device's audit; a refusal (e.g. the device is busy) is shown.</summary>
        private void StartAudit()
        {
            ConditionCodes result = mMediator.HardwareLayer.StartAudit();
            Log.Write($"Audit start: {result}");

            if (result != ConditionCodes.Success && result != ConditionCodes.ConditionUnchanged)
            {
                new ErrorMessageOverlayVM(new ConditionInfo(result, ConditionLocations.MainMenuAudit), mMediator).Launch();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Asks once more, then requests the shutdown; the device's shutdown handler does the rest.</summary>
        private void ConfirmShutdown(ShutdownTypes shutdownType, string title)
        {
            new DialogOverlayVM(GUIStrings.Confirm + ": " + title, mMediator, confirmed =>
            {
                Log.Write($"User {(confirmed ? "confirmed" : "cancelled")} {shutdownType} from the main menu");
                if (confirmed)
                {
                    HardCancel(OverlayFinishTypes.OperationCompleted);
                    mMediator.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(shutdownType, "Main menu"));
                }
            }).Launch();
        }
    }
}
