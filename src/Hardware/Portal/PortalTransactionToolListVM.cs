/*
 * Shows the tools of a portal transaction and forwards each tool's change to the caller before
 * refreshing the list. A callback is registered on every tool under this class's name, both for
 * tools present at construction and for tools added later through AddToolCallbacksWithRefresh.
 * Dispose removes those callbacks by the same key.
 */
using System;
using System.Collections.Generic;

using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.Employees;
using ToolControlGUI.Tools;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Portal
{
    public class PortalTransactionToolListVM : DelayedCommitToolDisplayListVM
    {
        private Action<ToolDisplay> mToolUpdatedCallback;

        public PortalTransactionToolListVM(IDisplayManagerInfo info, WcfEmployee employee, int deviceLocationId, Action<ToolDisplay> toolUpdatedCallback) : base(info, employee, deviceLocationId)
        {
            mToolUpdatedCallback = toolUpdatedCallback;
            foreach (var tool in Tools)
            {
                // The class name is the registration key, so Dispose can remove exactly this
                // callback while leaving others in place.
                tool.ChangedCallbacks.Add(nameof(PortalTransactionToolListVM), ToolRequestedRefresh);
            }
            // The current user is hidden when the employee is the locked placeholder employee.
            ShowCurrentUser = Employee.Id != EmployeeDefaults.EmployeeLocked.Id;
            Refresh(false); // Refresh so that calibration state updates from persisted DB
        }

        public override void Dispose()
        {
            foreach (var tool in Tools)
            {
                tool.ChangedCallbacks.Remove(nameof(PortalTransactionToolListVM));
            }
            base.Dispose();
        }

        /// <summary>
        /// The caller is told about the tool first, and then the whole list is refreshed.
        /// </summary>
        private void ToolRequestedRefresh(ToolDisplay tool)
        {
            mToolUpdatedCallback?.Invoke(tool);
            Refresh(false);
        }

        public void ReloadTool(int toolId)
        {
            // Reloads a single tool by passing a one-element id list, with the flag set to true,
            // to the base update handler.
            OnToolUpdateEvent(new List<int> { toolId }, true);
        }

        /// <summary>
        /// Tools added after construction get the base callbacks plus this class's refresh
        /// callback.
        /// </summary>
        protected override void AddToolCallbacksWithRefresh(ToolDisplay tool, bool deferListRefresh)
        {
            AddToolCallbacks(tool);
            tool.ChangedCallbacks.Add(nameof(PortalTransactionToolListVM), ToolRequestedRefresh);
        }
    }
}
