/*
 * Shows an overlay where one tool being dropped off has its status changes reviewed and then kept
 * or undone, and reports the outcome to the caller. The constructor wires a status-change panel to
 * the tool and the caller's permissions and shows the tool's identity card. It also registers a
 * change hook on the tool, so the panel refreshes while the overlay is open. Save and undo both
 * end the overlay, which removes that hook, and then invoke the callback with true or false. Undo
 * first rolls back the tool's status changes.
 */
using System;
using System.Windows.Input;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.ToolKiosk.DropOff
{
    public class DropoffReasonSelectVM : AbstractOverlayVM
    {
        /// <summary>
        /// Receives the tool and whether its changes were kept. It may be null, in which case save
        /// or undo only closes the overlay.
        /// </summary>
        private readonly Action<DropOffToolDisplay, bool> mCallback;
        private readonly DropOffToolDisplay mTool;

        public ToolChangeStatusVM StatusChange { get; }
        public ToolIdCardVM IdCard { get; }
        public ICommand SaveChangesCommand { get; }
        public ICommand UndoChangesCommand { get; }

        public DropoffReasonSelectVM(
            DropOffToolDisplay returnTool,
            IDeviceInfo info,
            ToolDisplayCache toolDisplayCache,
            ToolControlSystem.Wcf.WcfDropOffDeviceLogInInfo dropOffInfo,
            Action<DropOffToolDisplay, bool> callback
        ) : base(info)
        {
            mCallback = callback;
            mTool = returnTool;

            StatusChange = new ToolChangeStatusVM(Info, toolDisplayCache);
            StatusChange.ChangeTool(mTool, dropOffInfo.Permissions);
            StatusChange.CreateViews();

            // refresh the status change when the tool is changed
            mTool.ChangedCallbacks.Add(nameof(DropoffReasonSelectVM), _ => StatusChange.Refresh());

            IdCard = new ToolIdCardVM(info);
            IdCard.ChangeSelection(mTool.MasterTool, mTool.HomeLocationPath);

            SaveChangesCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.DropOffReasonSelectVM_SaveChangesCommand)
            {
                CanExecuteDelegate = x => SaveUndoChangesCommandsCanExecute(),
                ExecuteDelegate = x => SaveChangesCommandExecute()
            };

            UndoChangesCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.DropOffReasonSelectVM_UndoChangesCommand)
            {
                CanExecuteDelegate = x => SaveUndoChangesCommandsCanExecute(),
                ExecuteDelegate = x => UndoChangesCommandExecute()
            };
        }

        public override void Activate()
        {
            Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Drop));
            base.Activate();
        }

        /// <summary>
        /// Runs on both save and undo before the callback is invoked, so the hook registered under
        /// this class name is gone before the caller reacts to the result.
        /// </summary>
        protected override void OnFinished()
        {
            // remove the callback when the overlay is finished
            mTool.ChangedCallbacks.Remove(nameof(DropoffReasonSelectVM));
            base.OnFinished();
        }

        private void SaveChangesCommandExecute()
        {
            OnFinished();
            mCallback?.Invoke(mTool, true);
        }

        private bool SaveUndoChangesCommandsCanExecute()
        {
            // Both commands share this check, so save and undo are always enabled.
            return true;
        }

        private void UndoChangesCommandExecute()
        {
            mTool.UndoStatusChanges();
            OnFinished();
            mCallback?.Invoke(mTool, false);
        }
    }
}
