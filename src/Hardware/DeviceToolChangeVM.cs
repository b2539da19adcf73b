/*
 * Adds three device-side commands to the shared tool change view: training the selected tool's
 * pocket signature, replacing the tool in its pocket, and viewing a pocket signature. Training
 * runs as a callback chain. The execute step checks the selection and the toolbox hardware, then
 * loads the signature and ROI from the database and builds a one-signature request. Pallets are
 * first asked whether to include their children; the request then reaches a confirm prompt or goes
 * straight on, and ends in DrawerFoamTrainingOverlayVM. In every prompt callback a null response
 * means cancelled and ends the chain without further action.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlDevice.Hardware.Toolbox.Pockets;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using PocketSignatureTrainingRequest = ToolControlDevice.Hardware.Toolbox.DrawerTraining.SignatureTrainerBGW.PocketSignatureTrainingRequest;

namespace ToolControlDevice.Hardware
{
    public class DeviceToolChangeVM : ToolChangeVM
    {
        /// <summary>
        /// Typed as IDeviceInfo for device members such as HardwareLayer, DbConnectionString,
        /// DeviceLocation and GuiType; some commands use the base class's mInfo instead.
        /// </summary>
        private readonly IDeviceInfo mDeviceInfo;

        /// <summary>
        /// The base view gets keyed lock and lock available and no confirmation tab. Each command
        /// below pairs a CanExecute check with its execute method under its own condition location.
        /// </summary>
        public DeviceToolChangeVM(IDeviceInfo deviceInfo, bool initiallySelectedStatusTab = true) : base(deviceInfo,
            deviceInfo.SessionEmployee, keyedlockAvailable: true,
            lockAvailable: true, confirmationTabAvailable: false,
            initiallySelectedStatusTab: initiallySelectedStatusTab)
        {
            mDeviceInfo = deviceInfo;
            SingleToolTrainingCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory,
                ConditionLocations.TOOL_BOX_SINGLE_TRAINING_COMMAND_EXECUTE,
                HandlerType.GUIErrorHandler, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => SingleToolTrainingCommandCanExecute(),
                ExecuteDelegate = x => SingleToolTrainingCommandExecute()
            };

            ReplaceToolInPocketCommand = new AdvancedCommand(deviceInfo.ErrorHandlerFactory,
                ConditionLocations.REPLACE_TOOL_IN_POCKET_COMMAND_EXECUTE,
                HandlerType.GUIErrorHandler, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => ReplaceToolInPocketCommandCanExecute(),
                ExecuteDelegate = x => ReplaceToolInPocketCommandCommandExecute()
            };
            ViewSignatureCommand = new AdvancedCommand(mInfo.ErrorHandlerFactory,
                ConditionLocations.VIEW_TOOLBOX_SIGNATURE_COMMAND_EXECUTE,
                HandlerType.GUIErrorHandler, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => ViewSignatureCommandCanExecute(),
                ExecuteDelegate = x => ViewSignatureCommandExecute()
            };
        }

        public ICommand SingleToolTrainingCommand { get; }

        /// <summary>
        /// True only in the Standalone GUI, with a selected tool that has a pocket ID, and when
        /// permission entry 4010 is granted. Any missing link in the chain yields false.
        /// </summary>
        private bool SingleToolTrainingCommandCanExecute()
        {
            if (mDeviceInfo.GuiType == GuiTypes.Standalone)
            {
                if (SelectedToolDisplay?.ToolInfo?.PocketID != null)
                {
                    return mPermissions[4010];
                }
            }
            return false;
        }

        /// <summary>
        /// The checks run in a fixed order: a selection, its pocket, not in a kit, and toolbox
        /// hardware that supports login. Each failure throws a ToolControlException tagged with
        /// this command's location, before any database work.
        /// </summary>
        private void SingleToolTrainingCommandExecute()
        {
            if (SelectedToolDisplay == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.NullReferenceExceptionCaught, ConditionLocations.TOOL_BOX_SINGLE_TRAINING_COMMAND_EXECUTE, nameof(SelectedToolDisplay)));
            }
            if (SelectedToolDisplay?.PocketInfo == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.NullReferenceExceptionCaught, ConditionLocations.TOOL_BOX_SINGLE_TRAINING_COMMAND_EXECUTE, nameof(SelectedToolDisplay) + "." + nameof(SelectedToolDisplay.PocketInfo)));
            }
            if (SelectedToolDisplay.IsInKit)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.OperationNotPossibleOnToolInKit, ConditionLocations.TOOL_BOX_SINGLE_TRAINING_COMMAND_EXECUTE, "In Kit"));
            }

            // The as-cast gives null both when there is no hardware layer and when the interface
            // is some other hardware type. Both cases end in ExpectedTypeNotFound.
            ToolboxHardware toolbox = mDeviceInfo.HardwareLayer?.HardwareInterface as ToolboxHardware;
            if (toolbox == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ExpectedTypeNotFound, ConditionLocations.TOOL_BOX_SINGLE_TRAINING_COMMAND_EXECUTE));
            }
            if (!toolbox.SupportsLogin)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.HardwareCommunicationError, ConditionLocations.TOOL_BOX_SINGLE_TRAINING_COMMAND_EXECUTE));
            }
            IToolboxHAL hal = toolbox.HardwareLayer;
            PocketSignatureFull pocketSignature;
            WcfRoi toolRoi;
            // The connection lives only for these lookups and is closed before any prompt is
            // shown.
            using (DbConnection con = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                con.Open();
                // note not including children in the looked up signature, we will not train children tools individually, meaning do not look them up
                PocketSignaturesDb db = new PocketSignaturesDb(con, mDeviceInfo.DeviceLocation.Id);

                // True when at least one pallet row names this pocket as its pallet. The flag is
                // stored in the signature and is not used to load children here.
                bool hasChildren = new WcfPalletGetter(con).FilterByPalletPocketId(SelectedToolDisplay.PocketInfo.ID).Count > 0;

                // A pocket with no stored signature leaves pocketSignature null, which is rejected
                // just below.
                var storedSignature = db.GetByPocketId(SelectedToolDisplay.PocketInfo.ID);
                pocketSignature = storedSignature == null ? null :
                    new PocketSignatureFull(
                        storedSignature, hasChildren);
                // The ROI is later handed to the locate prompter as a one-element list.
                toolRoi = new WcfRoiGetter(con).GetByPrimaryKey(SelectedToolDisplay.PocketInfo.ROIID);
            }

            if (pocketSignature == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.NullReferenceExceptionCaught, ConditionLocations.TOOL_BOX_SINGLE_TRAINING_COMMAND_EXECUTE, "tool signature"));
            }

            // The request starts with exactly one signature. The pallet path may append children
            // to RequestedSignatures later.
            PocketSignatureTrainingRequest trainingRequest =
                new PocketSignatureTrainingRequest(
                    SelectedToolDisplay.Drawer.Value, true, 3, false, false, false,
                    new List<PocketSignatureFull>
                    {
                        pocketSignature
                    });
            // The path depends on IsPallet. A pallet first gets a three-way include-children
            // prompt, while any other tool goes straight to the training confirmation.
            if (pocketSignature.IsPallet)
            {
                //check for children
                new LocateToolPrompterVM(mDeviceInfo, 
                    SelectedToolDisplay.Drawer.Value, 
                    mDeviceInfo.Device.SerialNumber, 
                    GUIStrings.PalletChildrenTrainingIncludePrompt, 
                    ConditionLocations.TOOL_BOX_SLT_CHILD_SIGNATURE_FOR_SINGLE_TOOL_TRAINING_PROMPT_CONFIRM, 
                    ConditionLocations.TOOL_BOX_SLT_CHILD_SIGNATURE_LOCATE_TOOL_PROMPTER_VM, 
                    hal.DrawerStateChangeProvider, 
                    new List<WcfRoi>{toolRoi}, 
                    response => OnIncludePalletChildrenInTrainingResponse(response, toolRoi, trainingRequest, hal));
            }
            else
            {
                PromptUserToConfirmSingleToolTraining(toolRoi, trainingRequest, hal);
            }
        }

        /// <summary>
        /// Null: canceled
        /// True: load children and launch
        /// False: do not load children, prompt user to confirm training of tool without them.
        /// </summary>
        /// <param name="confirmed"></param>
        /// <param name="palletRoi"></param>
        /// <param name="trainingRequest"></param>
        /// <param name="toolboxHAL"></param>
        private void OnIncludePalletChildrenInTrainingResponse(bool? confirmed, WcfRoi palletRoi,
            PocketSignatureTrainingRequest trainingRequest, IToolboxHAL toolboxHAL)
        {
            // Logs the raw nullable value, so a cancel shows as an empty response.
            Log.Write($"User response {confirmed}");
            if (confirmed != null)
            {
                if (confirmed == true)
                {
                    Log.Write("Loading pallet children signatures to include in training");
                    using (DbConnection con = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
                    {
                        con.Open();
                        // The children are queried again at response time, using whatever
                        // SelectedToolDisplay holds then.
                        var palletChildren = new WcfPalletGetter(con).FilterByPalletPocketId(SelectedToolDisplay.PocketInfo.ID);
                        PocketSignaturesDb db = new PocketSignaturesDb(con, mDeviceInfo.DeviceLocation.Id);
                        foreach (WcfPallet child in palletChildren)
                        {
                            var childSignature = db.GetByPocketId(child.ToolPocketID);
                            // One missing child signature aborts with an exception and no training
                            // is launched. Children added before it remain in the request object.
                            if (childSignature == null)
                            {
                                throw new ToolControlException(new ConditionInfo(ConditionCodes.NullReferenceExceptionCaught,
                                    ConditionLocations.TOOL_BOX_SLT_CHILD_SIGNATURE_FOR_SINGLE_TOOL_TRAINING_PROMPT_CONFIRM,
                                    $"child pocket {child.ToolPocketID}"));
                            }
                            // Children are added with hasChildren false. For example, a pallet
                            // with two children yields a request of three signatures.
                            trainingRequest.RequestedSignatures.Add(new PocketSignatureFull(childSignature, false));
                        }
                    }

                    // Calls the confirm handler directly with true, so including the children
                    // skips the second confirmation prompt.
                    OnConfirmSingleToolTrainingResponse(true, trainingRequest, toolboxHAL);
                }
                else
                {
                    // Declining the children still asks for confirmation, using the pallet's ROI
                    // and a request that holds only the pallet signature.
                    PromptUserToConfirmSingleToolTraining(palletRoi, trainingRequest, toolboxHAL);
                }
            }
        }

        /// <summary>
        /// The prompt text is built from the selected tool's grid data and description, and a
        /// one-ROI list highlights only that tool.
        /// </summary>
        private void PromptUserToConfirmSingleToolTraining(WcfRoi toolRoi, PocketSignatureTrainingRequest trainingRequest, IToolboxHAL toolboxHAL)
        {
            //only train 1 tool, so make the roiid list 1 tool only
            new LocateToolPrompterVM(mDeviceInfo,
                SelectedToolDisplay.Drawer.Value,
                mDeviceInfo.Device.SerialNumber,
                GUIStrings.Confirm + ": " + GUIStrings.Training + " " + SelectedToolDisplay.PrimaryGridData + "/" + SelectedToolDisplay.ToolDescriptionString + " ?",
                ConditionLocations.TOOL_BOX_SLT_CONFIRM_SINGLE_TOOL_TRAINING_COMMAND_EXECUTE,
                ConditionLocations.TOOL_BOX_SLT_LOCATE_TOOL_PROMPTER_VM,
                toolboxHAL.DrawerStateChangeProvider,
                new List<WcfRoi>{toolRoi},
                x =>  OnConfirmSingleToolTrainingResponse(x, trainingRequest, toolboxHAL));
        }

        /// <summary>
        /// Shared end of both paths. Only true launches the overlay; false only logs, and null is
        /// ignored.
        /// </summary>
        private void OnConfirmSingleToolTrainingResponse(bool? confirmed, PocketSignatureTrainingRequest trainingRequest, IToolboxHAL toolboxHAL)
        {
            Log.Write($"User response: {confirmed}");
            if (confirmed != null)
            {
                if (confirmed == true)
                {
                    //   launch training overlay
                    Log.Write("Starting individual tool training for\n" + SelectedToolDisplay.ToolInfo.LogInfo());
                    new DrawerFoamTrainingOverlayVM(trainingRequest, toolboxHAL, mDeviceInfo).Launch();
                }
                else
                {
                    Log.Write("User declined");
                }
            }
        }

        public ICommand ReplaceToolInPocketCommand { get; }
        private bool ReplaceToolInPocketCommandCanExecute()
        {
            // Has the same shape as the training check, but is gated by permission entry 4990.
            if (mDeviceInfo.GuiType == GuiTypes.Standalone)
            {
                if (SelectedToolDisplay?.ToolInfo?.PocketID != null)
                {
                    return mPermissions[4990];
                }
            }
            return false;
        }

        private void ReplaceToolInPocketCommandCommandExecute()
        {
            // Unsaved edits on the selected row block the replacement; a message asks the user to
            // save first.
            if (SelectedToolDisplay.IsChanged)
            {
                new MessageOverlayVM(GUIStrings.SaveChangesFirst, mInfo).Launch();
            }
            else
            {
                new ToolReplacementForPocketVM(mDeviceInfo, SelectedToolDisplay, null).Launch();
            }
        }

        public ICommand ViewSignatureCommand { get; }
        private bool ViewSignatureCommandCanExecute()
        {
            //we know there are rows (obv) and if one is selected the check will pass.
            return SelectedToolDisplay?.ToolInfo.PocketID != null;
        }
        private void ViewSignatureCommandExecute()
        {
            int? toolPocketID = SelectedToolDisplay?.ToolInfo.PocketID;
            if (toolPocketID != null)
            {
                //remove carriage returns and tthe like replacing them with commas
                var cleanedUpToolDescription = Regex.Replace(SelectedToolDisplay.PrimaryGridData, @"\n|\r", ", ");
                // The cast uses the pocket ID read once at the top, which was already checked for
                // null.
                new VisualizedSignatureVM($"{GUIStrings.Signature}: {cleanedUpToolDescription}", mDeviceInfo, (int)toolPocketID).Launch();
            }
        }
    }
}
