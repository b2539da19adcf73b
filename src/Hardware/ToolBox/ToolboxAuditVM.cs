/*
 * Overlay that audits toolbox drawers as the user opens them. Each drawer opening restarts a queue
 * of audit confirmations copied from the execution-order list and shows them one after another.
 * Each finished prompt adds its event logs to its audit entry and starts the next prompt.
 * Completion is checked whenever a drawer closes, tool detection finishes or the queue empties. It
 * succeeds only when the drawer is closed, its detection shows no issue or return, no prompt is
 * open and every drawer has a good scan. Shared flags change under one lock, and a separate lock
 * makes the result callback fire only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using static ToolControlDevice.Hardware.Toolbox.ToolDetectionMonitor;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolboxAuditVM : AbstractOverlayVM
    {
        private readonly ToolControlDevice.StateManagers.IMediator mMediator;
        private readonly bool mStartWithAllBadDrawerScans;
        private readonly List<AuditScreenObject> mAuditsInExecutionOrder;
        /// <summary>
        /// Guards mAllDrawersAuditedCallback so AuditFinished reports at most once.
        /// </summary>
        private readonly object mAllDrawersAuditedCallbackLockObject = new();
        /// <summary>
        /// Protects the drawer-closed flag, the detection-processed flag, the queue and the current
        /// prompt, which the drawer, detection and prompt-result handlers all share. C# locks are
        /// reentrant, so nested calls that take the lock again on the same thread do not block.
        /// </summary>
        private readonly object mDrawerAuditStatusLockObject = new();
        private Action<bool> mAllDrawersAuditedCallback;
        /// <summary>
        /// Latest detection result. It is read only once a drawer has closed and this result has
        /// been flagged as processed.
        /// </summary>
        private ToolBoxDrawerProcessingCompleteEventData mToolDetectionData;
        private bool mIsToolDetectionDataProcessed;
        private DrawerStateChangeData mDrawerStateChangedData;
        private Queue<AuditScreenObject> mAuditQueue;
        private bool mDrawerClosed;
        private IAuditConfirmation mCurrentConfirmation;


        /// <summary>
        /// Casts the mediator to IDeviceInfo on each access. HardwareInterface below throws on a
        /// non-toolbox state manager, while HardwareMonitor is null when the monitor is of another
        /// type.
        /// </summary>
        private IStateManager HardwareLayer => ((IDeviceInfo)mMediator).HardwareLayer;
        public AbstractToolDisplayListVM ToolListManager => HardwareLayer.ToolListManager;
        public DrawerStateMonitor HardwareMonitor => HardwareLayer.HardwareMonitor as DrawerStateMonitor;
        private ToolboxHardware HardwareInterface => (ToolboxHardware)((ToolboxStateManager)HardwareLayer).HardwareInterface;

        public ToolboxAuditVM(IMediator mediator, bool startWithAllBadDrawerScans, Action<bool> allDrawersAuditedCallback, List<AuditScreenObject> auditsInExecutionOrder)
            : base(mediator, 0, null)
        {
            mMediator = mediator;
            mStartWithAllBadDrawerScans = startWithAllBadDrawerScans;
            mAllDrawersAuditedCallback = allDrawersAuditedCallback;
            mAuditsInExecutionOrder = auditsInExecutionOrder;
            CancelCommand = new AdvancedCommand(mediator.ErrorHandlerFactory,
                ConditionLocations.ToolboxAuditVM_CancelCommandExecute, HandlerType.DeviceManagers)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => CancelCommandExecute()
            };
        }

        public override void Activate()
        {
            // Any untrained drawer ends the audit as a failure before events are subscribed or the
            // base overlay is activated.
            if (!HardwareMonitor.DrawerStates.All(x => x.IsTrained))
            {
                Log.Write("Cancelling audit because of untrained drawer(s)");
                new MessageOverlayVM(GUIStrings.UntrainedDrawer, Info, null).Launch();
                AuditFinished(false);
                return;
            }
            // Starting with all drawers bad forces every drawer to be opened and audited.
            // Otherwise only drawers already flagged bad are announced, each by a sound offset
            // from Drawer1Audit by its zero-based index; for example, drawer 3 plays Drawer1Audit
            // + 2.
            if (mStartWithAllBadDrawerScans)
            {
                foreach (var dwrState in HardwareMonitor.DrawerStates)
                {
                    dwrState.IsGoodScan = false;
                    dwrState.Refresh();
                }
                Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AuditRequired, null, SoundInfo.PlayOptions.None));

            }
            else
            {
                foreach (int index in HardwareMonitor.DrawerStates.Select((dwrstate, idx) => (dwrstate, idx)).Where(x => !x.dwrstate.IsGoodScan).Select(x => x.idx))
                {
                    Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Drawer1Audit + index, null, SoundInfo.PlayOptions.None));
                }
            }
            Info.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Subscribe(OnToolDetectionDataProcessed);
            HardwareInterface.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent += OnDrawerStateChanged;
            base.Activate();
        }

        protected override void OnFinished()
        {
            Info.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>().Unsubscribe(OnToolDetectionDataProcessed);
            HardwareInterface.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChanged;
            base.OnFinished();
        }

        private void OnToolDetectionDataProcessed(ToolBoxDrawerProcessingCompleteEventData data)
        {
            mToolDetectionData = data;
            lock (mDrawerAuditStatusLockObject)
            {
                mIsToolDetectionDataProcessed = true;
                CheckForAllDrawersComplete();
            }
        }

        private void OnDrawerStateChanged(DrawerStateChangeData drawerData)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ToolboxAuditVM_OnDrawerStateChanged, Info, () =>
            {
                lock (mDrawerAuditStatusLockObject)
                {
                    // Opening a drawer clears both completion flags, so the audit cannot finish
                    // until this drawer closes and its detection data arrives.
                    if (drawerData.IsOpen)
                    {
                        mDrawerClosed = false;
                        mIsToolDetectionDataProcessed = false;
                        // A prompt still open for a different drawer is closed. When Close returns
                        // true, the earlier drawer is marked bad so it must be audited again.
                        if (mCurrentConfirmation != null && drawerData.DrawerNumber != mDrawerStateChangedData.DrawerNumber)
                        {
                            if (mCurrentConfirmation.Close())
                            {//Drawer Open at time of audit wasn't confirmed quickly enough (still not sure this is possible, but this was handled here originally, so keeping it here just in case.)
                                HardwareMonitor.DrawerStates[mDrawerStateChangedData.DrawerNumber - 1].IsGoodScan = false;
                                HardwareMonitor.DrawerStates[mDrawerStateChangedData.DrawerNumber - 1].Refresh();

                            }
                            mCurrentConfirmation = null;
                        }
                        mDrawerStateChangedData = drawerData;
                        // Reopening the same drawer keeps its running prompt and queue. Only when
                        // no prompt is open does a fresh queue start from the full audit list.
                        if (mCurrentConfirmation == null)
                        {
                            mAuditQueue = new Queue<AuditScreenObject>(mAuditsInExecutionOrder);
                            LaunchNextConfirmationPrompt();
                        }
                    }
                    else
                    {
                        mDrawerClosed = true;
                        // Closing a drawer finishes the current prompt only when that prompt may
                        // be assumed confirmed and no audits remain queued. Otherwise prompts keep
                        // running after the drawer closes.
                        if ((mCurrentConfirmation?.CanAssumeConfirm ?? false) && mAuditQueue.Count == 0)
                        {//Must occur AFTER tool update, to prevent thread race condition between the two.
                            mCurrentConfirmation.Close();
                            mCurrentConfirmation = null;
                            CheckForAllDrawersComplete();
                        }
                    }
                }
            }, null);
        }

        private void LaunchNextConfirmationPrompt()
        {
            if (mAuditQueue.Count == 0)
            {
                mCurrentConfirmation = null;
                CheckForAllDrawersComplete();
                return;
            }
            var currentAudit = mAuditQueue.Dequeue();
            currentAudit.Eventlogs.RemoveAll(x => x.Drawer == mDrawerStateChangedData.DrawerNumber); //In case we are re-auditing.
            // Individual tool audits get a per-tool prompt with the tool list. Other audits get a
            // drawer-level prompt, which may assume confirmation only while the drawer is still
            // open, the audit type allows it, and it is the last queued audit.
            if (currentAudit.IsIndividualToolConfirmation())
            {
                mCurrentConfirmation = new AuditToolConfirm(mMediator, HandleResult, mDrawerStateChangedData.DrawerNumber, currentAudit.AuditType, ToolListManager.Tools);
            }
            else
            {
                mCurrentConfirmation = new AuditDrawerConfirm(mMediator, HandleResult, mDrawerStateChangedData.DrawerNumber, currentAudit.AuditType,
                    !mDrawerClosed && currentAudit.AuditType.AssumeConfirm && mAuditQueue.Count == 0);
            }
            mCurrentConfirmation.Start();
            // The result handler captures this prompt's audit entry, records any returned event
            // logs on it and moves the queue on under the shared lock. An empty queue ends with a
            // completion check.
            void HandleResult(List<WcfEventLog> evts)
            {
                lock (mDrawerAuditStatusLockObject)
                {
                    if (evts?.Count > 0)
                    {
                        currentAudit.Eventlogs.AddRange(evts);
                    }
                    LaunchNextConfirmationPrompt();
                }
            }
        }

        private void CheckForAllDrawersComplete()
        {
            lock (mDrawerAuditStatusLockObject)
            {
                // Nothing is decided until the drawer is closed and its detection data is
                // processed. Whichever of the two arrives last triggers the check.
                if (mDrawerClosed && mIsToolDetectionDataProcessed)
                {
                    // A detected issue or return marks that drawer bad and plays its audit sound
                    // again, so the user must reopen and re-audit it. Drawer 2 maps to index 1.
                    if (mToolDetectionData?.ToolIssuedOrReturned ?? false)
                    {//We resolved this in confirmation, before we cleared the prompts
                        int index = mToolDetectionData.Drawer - 1;
                        HardwareMonitor.DrawerStates[index].IsGoodScan = false;
                        HardwareMonitor.DrawerStates[index].Refresh();
                        Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Drawer1Audit + index, null, SoundInfo.PlayOptions.None));
                    }
                    else if (mCurrentConfirmation == null)
                    {
                        // Success also needs every drawer, not just the current one, to have a
                        // good scan, so each bad drawer must be opened and audited first.
                        if (HardwareMonitor.DrawerStates.All(x => x.IsGoodScan))
                        {
                            AuditFinished(true);
                        }
                    }
                }

            }
        }

        private void AuditFinished(bool success)
        {
            lock (mAllDrawersAuditedCallbackLockObject)
            {
                // Nulling the callback after use makes any later call, such as a cancel after
                // success, log a warning instead of reporting twice.
                if (mAllDrawersAuditedCallback != null)
                {
                    // Event logs from every audit entry are saved only on success. A failed or
                    // cancelled audit saves none.
                    if (success)
                    {
                        ((IDeviceInfo)mMediator).SaveEventLogsToDatabase(mAuditsInExecutionOrder.SelectMany(x => x.Eventlogs).ToList());
                    }
                    mAllDrawersAuditedCallback?.Invoke(success);
                    mAllDrawersAuditedCallback = null;
                }
                else
                {
                    Log.Write(Log.Type.WARNING, "Already finished, skipping events/calback");
                }
            }
        }

        #region Cancel
        public ICommand CancelCommand { get; }
        /// <summary>
        /// Cancel can always be executed, and it reports the audit as failed through the same
        /// one-shot path.
        /// </summary>
        protected void CancelCommandExecute()
        {
            AuditFinished(false);
        }
        #endregion
    }
}
