/*
 * Tool list for an attendant at a device. It is built for the device's current employee and
 * location. Edit and device-status actions open CommitToolOverlayVM, and search opens
 * ToolSearchAtDeviceVM. This list offers no tools for on-demand verification.
 */
using System.Collections.Generic;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Filters;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.ToolCrib
{
    public class ToolListAttendantVM : AbstractToolDisplayListVM
    {
        #region instance data
        private readonly IDeviceInfo mDeviceInfo;
        #endregion

        #region constructor and destructor
        public ToolListAttendantVM(IDeviceInfo info)
            : base(info, info.CurrentEmployee, info.DeviceLocation.Id, false)
        {
            // Assigned before Refresh, so any override reached from Refresh already sees it set.
            mDeviceInfo = info;

            Refresh();
        }

        #endregion

        protected override IEnumerable<ToolDisplay> VerificationOnDemandCandidates(int? employeeId)
        {
            // A new empty list for any employeeId, so nothing is offered for on-demand
            // verification.
            return new List<ToolDisplay>();
        }

        protected override void EditInstanceCommandExecute(object selectedItem)
        {
            // Making the selected item current in ToolsView first lets the overlay, which receives
            // ToolsView, work on that item.
            ThreadHelper.MoveCurrentToOnUIThread(ToolsView, selectedItem);
            // Any exception from opening the overlay goes to the handler with the
            // ToolListEditInstance location, not to the caller.
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ToolListEditInstance, mInfo, () =>
            {
                new CommitToolOverlayVM(mInfo, mDeviceInfo.SessionEmployee, ToolsView, false, false).Launch();
            });
        }


        protected override void LaunchToolSearchVM(FilterInventoryPreActivateModes mode)
        {
            // The employee id is passed only when ShowCurrentUser is true and mode is not None.
            // For example, mode None always passes null.
            new ToolSearchAtDeviceVM(Tools, mDeviceInfo, mode,
                ShowCurrentUser && mode != FilterInventoryPreActivateModes.None? 
                Employee.Id
                : (int?)null, Employee).Launch();
        }

        protected override void LaunchDeviceStatus()
        {
            // Unlike editing, this uses CurrentEmployee rather than SessionEmployee and targets
            // the device's own ToolId.
            new CommitToolOverlayVM(mInfo, mDeviceInfo.CurrentEmployee, mDeviceInfo.Device.ToolId, false, true).Launch();
        }
    }
}
