/*
 * Lets the user settle pockets whose returned tool could not be placed automatically, one pocket
 * at a time, by tapping the return candidate that is in that pocket. The constructor shows a
 * prompt for the first pocket in the confirm set. Each valid tap confirms that pocket, swaps
 * pockets if the tap named a different one, logs the acceptance, and removes both the pocket and
 * the tapped candidate. The pocket list is the confirm set's own list, so the caller sees it
 * shrink. The view finishes with success once the list is empty.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using static ToolControlDevice.Hardware.Toolbox.ToolDetectionMonitor;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class PickPocketFromReturnCandidatesVM : AbstractPickToolForPocket<ToolDetectData>
    {
        /// <summary>
        /// Same List instance as confirmSet.PocketsNeedingConfirm. Index 0 is the pocket that the
        /// prompt and the highlighted region refer to, so the constructor needs the list to be
        /// non-empty.
        /// </summary>
        private readonly List<ToolDetectData> mPocketsNeedingMatch;

        public PickPocketFromReturnCandidatesVM(ToolConfirmSet confirmSet,
            ImageSource drawerImage, IDeviceInfo info, System.Action<bool> callback)
            : base(confirmSet.ReturnCandidates, drawerImage, info,
                GUIStrings.ConfirmToolInPocketMessage + ": " + confirmSet.PocketsNeedingConfirm[0].ToolData.DisplayName
                + "\n" + GUIStrings.TapToConfirmTool, GUIStrings.DontKnow,
                confirmSet.PocketsNeedingConfirm[0].PocketData.Cache.PocketID, callback, false, null)
        {
            mPocketsNeedingMatch = confirmSet.PocketsNeedingConfirm;
        }

        /// <summary>
        /// Clears every candidate's selection flag before the base finish, so no item stays
        /// highlighted, whether or not the finish succeeded.
        /// </summary>
        protected override void Finish(bool successfulFinish)
        {
            foreach (ToolDetectData item in Items)
            {
                item.IsSelected = false;
            }
            base.Finish(successfulFinish);
        }

        protected override void SelectItemCommandExecute(ToolDetectData selectedChoice)
        {
            mInfo.ErrorHandlerFactory(() =>
            {
                if (selectedChoice == null)
                {
                    Log.Write(Log.Type.ERROR, "Did not expect null selection here");
                    return;
                }
                // A repeated tap that arrives while the head is already confirmed but not yet
                // removed is turned away by the check below.
                ToolDetectData toolAction = mPocketsNeedingMatch[0];
                if (toolAction.Confirmed)
                {
                    Log.Write(Log.Type.WARNING, "Did not expect already confirmed pocket here. Likely double selection. Exiting");
                    return;
                }
                // When the tapped candidate is recorded under a different pocket ID, SwapPockets
                // is called on the head with it before the acceptance is logged and the head is
                // marked confirmed.
                if (selectedChoice.PocketData.Cache.PocketID != toolAction.PocketData.Cache.PocketID)
                {
                    toolAction.SwapPockets(selectedChoice);
                }
                mInfo.SaveEventLogToDatabase(ToolControlOperations.EventLog.Events.Device.ToolConfirmationLogBuilder.ToolInfoConfirmAccepted(mInfo.EventInfo, System.DateTime.UtcNow, toolAction.ToolData.IssuedTool.IssuedTool.EmployeeId, toolAction.ToolData.Id, toolAction.ToolData.ToolInfo.HomeLocationID, toolAction.ToolData.Drawer, toolAction.ToolData.IssuedTool.IssuedTool.LocationId, toolAction.ToolData.IssuedTool.IssuedTool.GenericId, toolAction.ToolData.IssuedTool.IssuedTool.WorkOrder));
                toolAction.Confirmed = true;
                toolAction.ManuallyConfirmed = true;
                toolAction.MultipleOptionsNotSelected = false;
                toolAction.Issued = false;
                mPocketsNeedingMatch.RemoveAt(0);
                // The tapped item is shown as selected and the handler thread blocks for 250 ms.
                // The item is then removed from Items and unselected, so each candidate can be
                // picked only once.
                selectedChoice.IsSelected = true;
                Thread.Sleep(250);
                Items.Remove(selectedChoice);
                selectedChoice.IsSelected = false;
                // An empty list ends the view with success. Otherwise the shown region moves to
                // the next pocket's ID.
                if (mPocketsNeedingMatch.Count == 0)
                {
                    Finish(true);
                }
                else
                {
                    UpdateRoiForPocket(mPocketsNeedingMatch[0].PocketData.Cache.PocketID);
                }
            }, ConditionLocations.PickPocketFromReturnCandidatesVM_SelectItemCommandExecute);
        }
    }
}
