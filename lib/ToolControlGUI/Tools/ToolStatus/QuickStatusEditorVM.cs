using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Update;
using ToolControlGUI.Shared;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>
    /// The body of the quick status editor of one tool line: its statuses can be given and
    /// cleared. Finish keeps the changes — saving them at once, or leaving them on the tool line
    /// for the session to save; Cancel takes them back.
    /// </summary>
    public class QuickStatusEditorVM : IStandardOverlayContent
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly ToolDisplay mTool;
        private readonly bool mSaveChanges;
        private readonly List<ToolStatusDisplay> mStatusesAtStart;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the editor is shown on.</param>
        /// <param name="tool">The tool line edited.</param>
        /// <param name="cache">The look-ups of the tool lines (the status types).</param>
        /// <param name="permissions">The user's permissions at the device (indexed by <see cref="Permissions"/>).</param>
        /// <param name="saveChanges">Whether Finish saves the changes (otherwise they stay on the tool line).</param>
        public QuickStatusEditorVM(IDisplayManagerInfo info, ToolDisplay tool, ToolDisplayCache cache, bool[] permissions, bool saveChanges)
        {
            mInfo = info;
            mTool = tool;
            mSaveChanges = saveChanges;
            mStatusesAtStart = tool.ToolStatusesCollection.Where(s => s.IsActive).ToList();
            StatusChange = new ToolChangeStatusVM(info, cache);
            StatusChange.ChangeTool(tool, permissions);
            StatusChange.CreateViews();
        }

        /// <summary>The status editor of the tool.</summary>
        public ToolChangeStatusVM StatusChange { get; }

        public bool CanFinish => true;

        public bool CanCancel => true;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Opens the editor on the tool in a standard overlay, with the statuses of the display's
        /// database and the permissions of the display's current employee there.
        /// </summary>
        public static void Launch(IDisplayManagerInfo info, ToolDisplay tool, bool saveChanges)
        {
            int locationId = info.EventInfo?.DeviceLocationId ?? info.CurrentLocation?.Id ?? tool.ToolInfo.DeviceLocationID;
            (ToolDisplayCache cache, bool[] permissions) = DisplayDbReader.Read(info, connection =>
                (new ToolDisplayCache(connection, info.UserDefinedFieldCache),
                 info.IsEmployeeLoggedIn ? new ProfileDb(connection, false).GetEmployeeCombinedPermissions(info.CurrentEmployee.Id, locationId) : null));
            if (cache == null)
            {
                throw new ToolControlSystem.ToolControlException(new ToolControlSystem.ConditionInfo(ConditionCodes.DbFileDoesNotExist,
                    ConditionLocations.EditInstanceStatusCommand, "No database for the status types"));
            }
            new StandardOverlayVM(info, $"{GUIStrings.Editing}: {tool.ToolDescriptionString}",
                new QuickStatusEditorVM(info, tool, cache, permissions, saveChanges)).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Keeps the changes; saves them when the editor saves.</summary>
        public bool FinishRequest()
        {
            if (mSaveChanges && mTool.IsChanged)
            {
                int deviceLocationId = mInfo.EventInfo?.DeviceLocationId ?? mTool.ToolInfo.DeviceLocationID;
                ToolChangeUpdaterFactory.ExecuteUpdater(mInfo, mTool.WcfUpdate(DateTime.UtcNow, mInfo.CurrentEmployee),
                    mTool.ToolInfo.DeviceLocationID, deviceLocationId);
            }
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes the changes made in the editor back: the tool shows the statuses it showed when the editor opened.</summary>
        public bool CancelRequest()
        {
            List<ToolStatusDisplay> now = mTool.ToolStatusesCollection.Where(s => s.IsActive).ToList();
            foreach (ToolStatusDisplay added in now.Where(s => !mStatusesAtStart.Contains(s)))
            {
                added.Clear();
            }
            foreach (ToolStatusDisplay cleared in mStatusesAtStart.Where(s => !s.IsActive))
            {
                mTool.ActivateStatus((ToolStatuses)cleared.ToolStatus.StatusID, cleared.Employee, cleared.ToolStatus.Info, StatusLogReasons.None);
            }
            Log.Write($"Status changes of tool {mTool.Id} taken back");
            return true;
        }
    }
}
