/*
 * Shows the employee candidates as a multi-select list and plays a sound on creation saying that
 * users matching the slots were not scanned. Finishing is allowed only while the chosen employees
 * could account for every pocket still needing confirmation, in every confirm set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ToolControlGUI;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;
using static ToolControlDevice.Hardware.Toolbox.ToolDetectionMonitor;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class PickUsersToResolvePocketsVM : MultiItemSelectVM
    {
        private readonly List<ToolConfirmSet> mSetsNeedingManualConfirm;

        public PickUsersToResolvePocketsVM(List<WcfEmployee> userCandidates,
            List<ToolConfirmSet> setsNeedingManualConfirm, IDeviceInfo info, System.Action<List<IScreenObject>> callback)
            : base(info, EnumStrings.SoundFiles_PickUsersForReturn, userCandidates.Select(uc => new SelectableScreenObject(uc, false)),
                 callback, false, false, true, 3, 2, true)
        {
            mSetsNeedingManualConfirm = setsNeedingManualConfirm;
            info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SlotMatchingUsersNotScanned, null, SoundInfo.PlayOptions.None));
        }

        protected override bool FinishCanExecute()
        {
            // The selection is read again on each call, so the result follows the current ticks.
            // With no sets the loop never runs and finishing is allowed.
            var selectedIds = Items.Where(i => i.IsSelected).Select(i => i.Id).ToList();
            foreach (var set in mSetsNeedingManualConfirm)
            {
                // Example: a set with 3 pockets needing confirmation, where the selected employees
                // could return only 2, keeps finishing disabled until another employee is picked.
                if (set.PotentialReturnCountForEmployeeList(selectedIds) < set.PocketsNeedingConfirm.Count)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
