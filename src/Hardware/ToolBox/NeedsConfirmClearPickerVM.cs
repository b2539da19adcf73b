/*
 * Lets the operator confirm which tool is really in a pocket whose contents still need
 * confirmation. It is a single-choice picker that starts from the first entry of the confirm set:
 * it outlines that entry's pocket and shows its tool name. Picking an entry with detect data
 * clears the tool's issued status, swaps pockets when a different pocket was chosen, logs the
 * confirmation, and finishes with success. Picking an entry without detect data marks the pocket
 * to be cleared and shows a prompt to remove the tool, which finishes when closed. Finish also
 * closes that prompt if it is still open.
 */
using System.Collections.Generic;
using System.Windows.Media;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using Common;
using ToolControlSystem.DisplayClasses;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class NeedsConfirmClearPickerVM : AbstractPickToolForPocket<ToolDetectDataNeedsConfirmClear>
    {
        /// <summary>
        /// The confirm set as given. Entry 0 is always the pocket under confirmation, and the
        /// constructor's base call indexes it directly, so the set must not be empty.
        /// </summary>
        private readonly List<ToolDetectDataNeedsConfirmClear> mPocketsNeedingMatch;
        /// <summary>
        /// The remove-tool prompt. It is non-null only while that prompt may still be open.
        /// </summary>
        private MessageOverlayVM mUserMessageOverlay;
        public NeedsConfirmClearPickerVM(List<ToolDetectDataNeedsConfirmClear> confirmSet, ImageSource drawerImage,
            IDeviceInfo info, System.Action<bool> callback) :
            base(confirmSet, drawerImage, info,
                GUIStrings.ConfirmToolPresentInPocket + ": " + confirmSet[0].DetectData.ToolData.DisplayName + "\n" + GUIStrings.SelectCorrectToolInformation + ":",
                GUIStrings.DontKnow, confirmSet[0].DetectData.PocketData.Cache.PocketID, callback,
                defaultToSingleChoiceMode: true,
                singleChoiceMessage: GUIStrings.ReturnedToolWasNotConfirmed + "\n" + GUIStrings.ConfirmToolPresentInPocket + ": " + confirmSet[0].DetectData.ToolData.DisplayName)
        {
            mPocketsNeedingMatch = confirmSet;
        }

        protected override void Finish(bool successfulFinish)
        {
            // The prompt is hard-cancelled as an operator finish before the base class reports the
            // result.
            if (mUserMessageOverlay != null)
            {
                mUserMessageOverlay.HardCancel(OverlayFinishTypes.Operator);
                mUserMessageOverlay = null;
            }
            base.Finish(successfulFinish);
        }

        protected override void SelectItemCommandExecute(ToolDetectDataNeedsConfirmClear selectedChoice)
        {
            //handle confirm accept
            mInfo.ErrorHandlerFactory(() =>
            {
                // A null selection is only logged. The screen stays open and no callback fires.
                if (selectedChoice == null)
                {
                    Log.Write(Log.Type.Error, "Did not expect null selection here");
                    return;
                }
                
                ToolDetectData pocketNeedingConfirm = mPocketsNeedingMatch[0].DetectData; 
                
                // An entry without detect data stands for the choice that no listed tool matches.
                // The pocket is flagged, and the screen completes only when the operator closes
                // the prompt.
                if (selectedChoice.DetectData == null)
                {                    
                    pocketNeedingConfirm.ClearNeedsConfirmIfIssued = true;
                    mUserMessageOverlay = new MessageOverlayVM(GUIStrings.RemoveToolToReassignPrompt, mInfo,() => { Finish(true); });
                    mUserMessageOverlay.Launch();
                }
                else
                {
                    var wrongPocketData = selectedChoice.DetectData;                    
                    
                    int? issuedEmployeeId = null;
                    // Any issued status is cleared from the tool. The employee it was issued to is
                    // kept so that the log entry below can still name them.
                    var issuedStatus = pocketNeedingConfirm.ToolData.GetToolStatusDisplay(ToolStatuses.Issued);
                    
                    if (issuedStatus != null)
                    {
                        issuedEmployeeId = issuedStatus.Employee.Id;
                        issuedStatus.Clear();
                    }


                    // Choosing the entry for the pocket under confirmation confirms the default.
                    // Any other choice swaps the two pockets' data before confirmation.
                    if (pocketNeedingConfirm.PocketData.Cache.PocketID == wrongPocketData.PocketData.Cache.PocketID)
                    {
                        Log.Write("User confirmed default selection");
                    }
                    else
                    {
                        Log.Write("User selected different tool TO DO log info");
                        pocketNeedingConfirm.SwapPockets(wrongPocketData);                        
                    }
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.MagicSound));
                    // The casts to AbstractToolDisplay are direct, so ToolData must be of that
                    // type here. The issued-tool fields are null when the tool has no issued
                    // record.
                    mInfo.SaveEventLogToDatabase(ToolConfirmationLogBuilder.ToolInfoConfirmAccepted(mInfo.EventInfo, System.DateTime.UtcNow,
                        setForToolDetectedUser: issuedEmployeeId, toolId: pocketNeedingConfirm.ToolData.Id, homeLocationId: ((AbstractToolDisplay)pocketNeedingConfirm.ToolData).ToolInfo.HomeLocationID,
                        drawerID: ((AbstractToolDisplay)pocketNeedingConfirm.ToolData).Drawer, issuedToolLocationId: pocketNeedingConfirm.ToolData.IssuedTool?.IssuedTool.LocationId,
                        issuedToolGenericId: pocketNeedingConfirm.ToolData.IssuedTool?.IssuedTool.GenericId, workOrder: pocketNeedingConfirm.ToolData.IssuedTool?.IssuedTool.WorkOrder));

                    pocketNeedingConfirm.Confirmed = true;
                    pocketNeedingConfirm.ManuallyConfirmed = true;
                    Finish(true);

                }

            }, ConditionLocations.L_657);
                        
        }
    }
}
