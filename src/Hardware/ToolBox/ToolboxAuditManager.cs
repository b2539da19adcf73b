/*
 * Runs a toolbox audit and keeps it valid until all drawers are closed. It launches a
 * ToolboxAuditVM, and when that view reports every drawer audited it moves on to the base
 * confirmation step. While confirmation is pending it watches drawer state changes and tool
 * updates. If any drawer turns into a bad scan in that time, the manager stops watching and
 * restarts the device audit without marking every drawer bad again. Final cleanup waits until no
 * drawer is open, then detaches every handler, disposes the throttler and reports success.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    internal class ToolboxAuditManager : AbstractAuditManager
    {
        private ToolboxAuditVM mToolboxAuditVM;
        private readonly ToolboxHardware mHardwareLayer;
        private readonly DrawerStateMonitor mDrawerMonitor;
        /// <summary>
        /// Passed to the audit view as startWithAllBadDrawerScans. It starts true and is set false
        /// before each restart, so a restart keeps the current drawer flags instead of marking all
        /// drawers bad.
        /// </summary>
        private bool mMarkDrawers = true;
        /// <summary>
        /// Guards the ToolUpdateEvent subscription so it is made only on the first BeginDeviceAudit
        /// call.
        /// </summary>
        private bool mFirstTimeAudit = true;
        /// <summary>
        /// Set while cleanup waits for open drawers to close. The drawer state handler completes
        /// the cleanup once it sees no drawer open.
        /// </summary>
        private bool mPendingDrawerOpen;
        private Common.Throttler mToolUpdaterThrottler;
        /// <summary>
        /// Tool IDs reported by updates and not yet processed. The list is locked on itself
        /// whenever it is filled or drained.
        /// </summary>
        private readonly List<int> mPendingUpdatedTools = new();

        public ToolboxAuditManager(IMediator mediator, Action<bool> OnAuditCompleted) : base(mediator, OnAuditCompleted)
        {
            // The direct casts throw if the hardware layer is not a toolbox state manager. The
            // monitor is taken with as, so it is null if it is not a DrawerStateMonitor.
            mDrawerMonitor = ((ToolboxStateManager)HardwareLayer).HardwareMonitor as DrawerStateMonitor;
            mHardwareLayer = (ToolboxHardware)((ToolboxStateManager)HardwareLayer).HardwareInterface;
        }

        protected override void BeginDeviceAudit(List<AuditScreenObject> auditsInExecutionOrder)
        {
            mToolboxAuditVM = new(mMediator, mMarkDrawers,
                OnAllDrawersAudited, auditsInExecutionOrder);
            mToolboxAuditVM.Launch();
            if (mFirstTimeAudit)
            {
                mMediator.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdated);
                mFirstTimeAudit = false;
            }
        }

        private void OnAllDrawersAudited(bool success)
        {
            // The audit view is torn down and the field cleared first. A null field is what lets
            // the throttled tool-update action start a new audit later.
            mToolboxAuditVM.HardCancel(ToolControlSystem.Enums.OverlayFinishTypes.FinishedFailure);
            mToolboxAuditVM = null;
            if (success)
            {
                // Drawer changes are watched only from here until cleanup or a restart, so a
                // drawer that goes bad during confirmation triggers a new audit.
                mHardwareLayer.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent += OnDrawerStateChanged;
                ConfirmAudit();
            }
            else
            {
                Close(false);
            }
        }

        private void OnDrawerStateChanged(DrawerStateChangeData obj)
        {
            // A bad scan on any drawer takes priority over a pending close. The handler detaches
            // itself because OnAllDrawersAudited attaches it again after the next successful
            // audit.
            if (mDrawerMonitor.DrawerStates.Any(x => !x.IsGoodScan))
            {
                mHardwareLayer.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChanged;
                mMarkDrawers = false;
                CallBeginDeviceAudit();
            }
            else if (mPendingDrawerOpen)
            {
                if (!mDrawerMonitor.DrawerStates.Any(x => x.IsOpen))
                {
                    mPendingDrawerOpen = false;
                    PostConfirmationCleanup();
                }
            }
        }

        private void OnToolUpdated(List<int> updatedTools)
        {
            // A null list adds nothing but still requests a throttled run below.
            if (updatedTools != null)
            {
                lock (mPendingUpdatedTools)
                {
                    mPendingUpdatedTools.AddRange(updatedTools);
                }
            }
            if (mToolUpdaterThrottler == null)
            {
                // Created lazily on the first update and reused after that. Each run drains every
                // pending ID, so all IDs queued before a run are handled by that one database
                // pass.
                mToolUpdaterThrottler = new(() =>
                {
                    List<int> toolIds;
                    lock (mPendingUpdatedTools)
                    {
                        toolIds = mPendingUpdatedTools.ToList();
                        mPendingUpdatedTools.Clear();
                    }
                    using (DbConnection conn = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                    {
                        conn.Open();
                        WcfPocketGetter pocketGetter = new(conn);
                        foreach (int toolId in toolIds)
                        {
                            WcfPocket p = pocketGetter.GetByToolId(toolId);
                            if (p != null)
                            {
                                // Drawer numbers are 1-based, so a pocket in drawer 3 flags
                                // DrawerStates[2] as a bad scan.
                                mDrawerMonitor.DrawerStates[p.Drawer - 1].IsGoodScan = false;
                                mDrawerMonitor.DrawerStates[p.Drawer - 1].Refresh();
                            }
                        }
                    }
                    if (mDrawerMonitor.DrawerStates.Any(x => !x.IsGoodScan))
                    {
                        mHardwareLayer.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChanged;
                        mMarkDrawers = false;
                        // A new audit starts only when no audit view is open. An open view already
                        // waits until every drawer scans good, and that now includes the drawer
                        // flagged here.
                        if (mToolboxAuditVM == null)
                        {
                            CallBeginDeviceAudit();
                        }
                    }
                }, 500);
            }
            mToolUpdaterThrottler.RequestAction();
        }

        protected override void PostConfirmationCleanup()
        {
            // While a drawer is still open, cleanup is put off: the user is prompted to close
            // drawers, and OnDrawerStateChanged calls this method again once no drawer is open.
            if (mDrawerMonitor.DrawerStates.Any(x => x.IsOpen))
            {
                mPendingDrawerOpen = true;
                new TimedTextOverlayVM(GUIStrings.Audit, ToolControlSystem.LocalizedEnums.EnumStrings.SoundFiles_CloseDrawer, mMediator, 3).Launch();
                mMediator.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(ToolControlSystem.Enums.SoundFiles.CloseDrawers, null, SoundInfo.PlayOptions.None));
            }
            else
            {
                // Reached only with all drawers closed, either directly or through the
                // pending-open path. The same teardown as cancel runs before success is reported.
                mHardwareLayer.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChanged;
                mMediator.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdated);
                mToolUpdaterThrottler?.Dispose();
                mToolUpdaterThrottler = null;
                mCallback(true);
                Close(true);
            }
        }

        protected override void CancelCommandExecute()
        {
            // Cancel does the same detach and throttler disposal as successful cleanup before
            // handing off to the base cancel.
            mMediator.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdated);
            mHardwareLayer.HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChanged;
            mToolUpdaterThrottler?.Dispose();
            mToolUpdaterThrottler = null;
            base.CancelCommandExecute();
        }
    }
}
