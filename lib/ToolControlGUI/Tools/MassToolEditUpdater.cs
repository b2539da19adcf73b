using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// Carries out an edit of many tools: <see cref="AbstractOverlayVM.Launch"/> shows that the tools
    /// are being updated, <see cref="Execute"/> gives and clears the statuses on the tools held at
    /// the location, saves them in one go and closes the overlay (reporting a failure).
    /// </summary>
    public class MassToolEditUpdater : AbstractOverlayVM
    {
        private readonly MassToolEditInfo mEdit;
        private readonly int mLocationId;

        //---------------------------------------------------------------------------------------------
        public MassToolEditUpdater(MassToolEditInfo edit, IDisplayManagerInfo info, int locationId)
            : base(info)
        {
            mEdit = edit ?? new MassToolEditInfo();
            mLocationId = locationId;
        }

        /// <summary>What the overlay says while the tools are updated.</summary>
        public string Message => $"{GUIStrings.Update}: {mEdit.ToolIds?.Count ?? 0} {GUIStrings.Tools}";

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes the edit (see the class); returns how many tools were changed.</summary>
        public int Execute()
        {
            try
            {
                Log.Write(mEdit.LogInfo());
                List<ToolDisplay> tools = DisplayDbReader.Read(Info, connection =>
                {
                    var getter = new ToolDisplayGetter(connection, Info.UserDefinedFieldCache);
                    return (mEdit.ToolIds ?? new List<int>()).Distinct()
                        .Select(id => getter.GetByToolIdAndLocationId(id, mLocationId, true))
                        .Where(t => t != null)
                        .ToList();
                }) ?? new List<ToolDisplay>();
                foreach (ToolDisplay tool in tools)
                {
                    if (mEdit.StatusToClear.HasValue)
                    {
                        tool.GetToolStatusDisplay(mEdit.StatusToClear.Value)?.Clear();
                    }
                    if (mEdit.StatusToActivate.HasValue)
                    {
                        tool.ActivateStatus(mEdit.StatusToActivate.Value, Info.CurrentEmployee, null, StatusLogReasons.None);
                    }
                }
                DateTime timeStamp = DateTime.UtcNow;
                List<WcfToolChangeUpdate> updates = tools.Where(t => t.IsChanged).Select(t => t.WcfUpdate(timeStamp, Info.CurrentEmployee)).ToList();
                ToolChangeUpdaterFactory.ExecuteUpdater(Info, updates, mLocationId, Info.EventInfo?.DeviceLocationId ?? mLocationId);
                Log.Write($"Mass edit changed {updates.Count} of {mEdit.ToolIds?.Count ?? 0} tools");
                HardCancel(OverlayFinishTypes.OperationCompleted);
                return updates.Count;
            }
            catch (ToolControlException ex)
            {
                HardCancel(OverlayFinishTypes.UpdateError);
                new ErrorMessageOverlayVM(ex, Info).Launch();
                return 0;
            }
        }
    }
}
