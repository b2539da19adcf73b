/*
 * Tool search screen used at a device, extending the generic search with device-specific
 * behaviour. A drawer filter is offered only when the device location type has drawers. Editing an
 * instance opens a commit-tool overlay with a device tool-change model, and quick status edits are
 * allowed only while an employee is logged in.
 */
using System.Collections.Generic;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Filters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware
{
    public class ToolSearchAtDeviceVM : ToolSearchVM
    {
        private readonly IDeviceInfo mDeviceInfo;

        public ToolSearchAtDeviceVM(ICollection<ToolDisplay> tools, IDeviceInfo info, FilterInventoryPreActivateModes mode, 
            int? initialEmployeeId, WcfEmployee sessionEmployee)
            : base(tools, info, mode, initialEmployeeId, sessionEmployee)
        {
            mDeviceInfo = info;

            if (mDeviceInfo.DeviceLocation.LocationType.HasDrawers())
            {
                AvailableFilters.Add(new ToolDisplayDrawerFilter(this, mDeviceInfo));
            }
        }

        protected override void LaunchEditInstanceOverlay()
        {
            new CommitToolOverlayVM(mDeviceInfo, SessionEmployee, FilteredView, specialUserCommandsExpected: false, deviceStatusOnly: false,
                toolChangeVM: new DeviceToolChangeVM(mDeviceInfo, true)).Launch();
        }

        protected override void EditInstanceStatusCommandExecute(object selectedItem)
        {
            // Selections that are not ToolDisplay objects, including null, are ignored without any
            // message.
            var toolInstance = selectedItem as ToolDisplay;

            if (toolInstance == null)
            {
                return;
            }

            toolInstance.LaunchQuickStatusEditor(Info);
        }

        protected override bool EditInstanceStatusCommandCanExecute
        {
            // This is evaluated on every get, so it follows the current login state rather than
            // the state at construction.
            get { return Info.IsEmployeeLoggedIn; }
        }
    }
}
