/*
 * Lets a kiosk user pick which of an employee's issued tools to drop off. The title is built from
 * the target employee's display name, so that employee must not be null. Picking a
 * DropOffToolDisplay opens the reason overlay, whose outcome either adds the tool to the selection
 * or clears it; any other tool type is added directly. Clearing rolls back a tool's status changes
 * before the base class removes it. When the logged-in employee is the target, a special function
 * lets them create a personal tool, which is wrapped and added straight to the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools.Selectors;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.DropOff
{
    public class ToolDropOffSelectVM : ToolSelectVM<IDropOffToolDisplay>
    {
        private readonly IDeviceInfo mDeviceInfo;
        private readonly ToolDisplayCache mToolDisplayCache;
        private readonly WcfDropOffDeviceLogInInfo mDropOffInfo;
        private readonly WcfEmployee mTargetEmployee;

        public ToolDropOffSelectVM(List<IDropOffToolDisplay> candidates, WcfEmployee targetEmployee, ToolDisplayCache toolDisplayCache,
            WcfDropOffDeviceLogInInfo dropOffInfo, IDeviceInfo info, Action<List<IDropOffToolDisplay>> callback, bool speakUserInstructions)
            : base(info, string.Format(GUIStrings.DropOffToolSelectForEmployee, targetEmployee.DisplayName), GUIStrings.ToolsIssued,
                GUIStrings.ToolsToDropOff, candidates, null, GUIStrings.DropOff, callback, speakUserInstructions: speakUserInstructions)
        {
            mDeviceInfo = info;
            mToolDisplayCache = toolDisplayCache;
            mDropOffInfo = dropOffInfo;
            mTargetEmployee = targetEmployee;
            // Personal tools are created only by the employee returning for themselves, as only
            // they are offered their personal tools.
            SpecialFunctionCommandCanExecute = dropOffInfo?.Employee?.Id == targetEmployee.Id;
        }

        /// <summary>
        /// Tapping an unselected instance selects it, which may open the reason overlay; tapping a
        /// selected instance clears it.
        /// </summary>
        public override ICommand EditNotSelectedInstanceCommand => SelectCommand;
        public override ICommand EditSelectedInstanceCommand => ClearCommand;
        public override string SpecialFunctionLabel => GUIStrings.Create + ": " + GUIStrings.PersonalTool;
        protected override bool SpecialFunctionCommandCanExecute { get; }

        protected override void SpecialFunctionCommandExecute()
        {
            new StandardOverlayVM(Info,
                $"{GUIStrings.Editing}: {GUIStrings.PersonalTool}",
                new PersonalToolsEditorVM(Info, mTargetEmployee.Id, mTargetEmployee.DisplayName,
                    mToolDisplayCache.StatusTypes.ToList(),
                    pTool =>
                    {
                        // A null result means no personal tool was made, so the selection is left
                        // unchanged. Otherwise ItemsIsEmpty is reset because the list now holds at
                        // least one item.
                        if (pTool != null)
                        {
                            SelectedCollection.Add(new DropOffPersonalTool(pTool, mToolDisplayCache));
                            ItemsIsEmpty = false;
                        }
                    })).Launch();
        }

        protected override void SelectCommandExecute(IDropOffToolDisplay tool)
        {
            if (tool is DropOffToolDisplay dropOffTool)
            {
                new DropoffReasonSelectVM(dropOffTool, mDeviceInfo, mToolDisplayCache, mDropOffInfo,
                        (td, accept) => OnDropOffReasonSelected(td, accept))
                    .Launch();
            }
            else
            {
                // Tools that are not a DropOffToolDisplay skip the reason overlay and are treated
                // as accepted.
                OnDropOffReasonSelected(tool, true);
            }
        }

        private void OnDropOffReasonSelected(IDropOffToolDisplay tool, bool accept)
        {
            if (accept)
            {
                base.SelectCommandExecute(tool);
            }
            else
            {
                // A rejected tool goes through the clearing path, which undoes its status changes
                // again and removes it from the selection.
                ClearCommandExecute(tool);
            }
        }

        protected override void ClearCommandExecute(IDropOffToolDisplay tool)
        {
            tool.UndoStatusChanges();
            base.ClearCommandExecute(tool);
        }
    }
}
