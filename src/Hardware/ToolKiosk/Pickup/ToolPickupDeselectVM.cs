/*
 * A screen where the user marks bags to leave behind instead of taking them. Both moving a bag to
 * the leave side and moving it back first open the compartments that hold its tools. The bag
 * changes lists only once the door operation reports success, so a failed open leaves the lists as
 * they were.
 */
using System;
using System.Collections.Generic;
using ToolControlGUI;
using ToolControlGUI.Tools.Selectors;
using System.Linq;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI.Tools.InProcess;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlDevice.Hardware.ToolKiosk.Pickup
{
    public class ToolPickupDeselectVM : ToolSelectVM<ToolDisplayBag>
    {
        /// <summary>
        /// Holds the device info also passed to the base. It is used to open doors.
        /// </summary>
        private readonly IDeviceInfo mDeviceInfo;

        public ToolPickupDeselectVM(IDeviceInfo info, IEnumerable<ToolDisplayBag> bagDeselectionCandidates,
            Action<List<ToolDisplayBag>> acceptCallback) : base(info, GUIStrings.SelectItemsThatWillNotBePickedUp, GUIStrings.ItemsToTake, GUIStrings.ItemsToLeave, bagDeselectionCandidates, null, GUIStrings.Continue,
            acceptCallback)
        {
            mDeviceInfo = info;
        }

        protected override void SelectCommandExecute(ToolDisplayBag tool)
        {
            // Builds the compartment list of the bag without duplicates. For example, tools in
            // compartments 4, 4 and 9 open doors 4 and 9.
            List<int> addressesToOpen = tool.ToolsInProcess.Select(tip => tip.Compartment.Value).Distinct().ToList();

            DoorOperations.OpenDoors(mDeviceInfo, addressesToOpen, update =>
            {
                if (update.TaskSuccessful)
                {
                    addressesToOpen.ForEach(address =>
                    {
                        // Plays one announcement per opened compartment, formatted with that
                        // compartment number.
                        Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.SingleToTray, string.Format(GUIStrings.ReturnToCompartmentSoundFormat, address)));
                    });
        
                    // Runs inside the door callback, so the bag moves only after a successful
                    // open.
                    base.SelectCommandExecute(tool);
                }
            });
        }

        protected override void ClearCommandExecute(ToolDisplayBag tool)
        {
            // Takes the same distinct compartments as selecting, but plays no announcement before
            // the bag moves back.
            List<int> addressesToOpen = tool.ToolsInProcess.Select(tip => tip.Compartment.Value).Distinct().ToList();

            DoorOperations.OpenDoors(mDeviceInfo, addressesToOpen, update =>
            {
                if (update.TaskSuccessful)
                {
                    base.ClearCommandExecute(tool);
                }
            });
        }
    }
}
