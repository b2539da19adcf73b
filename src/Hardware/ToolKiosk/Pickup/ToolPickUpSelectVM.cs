/*
 * A bag-selection screen for pickup, built on the shared selector with pickup titles and the list
 * of downloaded bags. Selecting a bag plays a sound that reflects how many tools it holds,
 * clearing one plays the abort sound, and both edit commands are mapped onto select and clear.
 */
using System;
using ToolControlGUI;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ToolControlGUI.Tools.Selectors;
using ToolControlGUI.Tools.InProcess;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlDevice.Hardware.ToolKiosk.Pickup
{
    public class ToolPickUpSelectVM : ToolSelectVM<ToolDisplayBag>
    {
        public ToolPickUpSelectVM(List<ToolDisplayBag> bags, IDeviceInfo info, Action<List<ToolDisplayBag>> callback)
            : base(info, GUIStrings.SelectBagsToPickUp, GUIStrings.PickupPending, GUIStrings.BagsToPickUp, bags, null, GUIStrings.PickUp, callback)
        {
            PrimaryHeader = GUIStrings.TrackingBags;
        }

        /// <summary>
        /// A get-only override, so it can be assigned only in the constructor.
        /// </summary>
        public override string PrimaryHeader { get; }

        /// <summary>
        /// Editing a row that is not selected selects it, and editing a selected row clears it.
        /// </summary>
        public override ICommand EditNotSelectedInstanceCommand => SelectCommand;
        public override ICommand EditSelectedInstanceCommand => ClearCommand;

        protected override void SelectCommandExecute(ToolDisplayBag bag)
        {
            // The sound plays only when the bag is not already selected, so selecting it again
            // stays silent.
            if (!SelectedCollection.Contains(bag))
            {
                //Only play one sound, specific to the number of tools, up to a max
                Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.ToolCount1 + Math.Min(bag.NumberOfToolsInBag, 484) - 1));
            }

            base.SelectCommandExecute(bag);
        }

        protected override void ClearCommandExecute(ToolDisplayBag bag)
        {
            // The abort sound plays only when the bag is not already in the not-selected list.
            if (!NotSelectedCollection.Contains(bag))
            {
                Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Abort));
            }
            
            base.ClearCommandExecute(bag);
        }
    }
}
