/*
 * Base for audit confirmation steps tied to one drawer and one audit type. The constructor stores
 * the device, drawer, audit and a callback that receives the resulting event logs. Subclasses
 * implement Start and OnConfirmed, and GetToolsToConfirm queries the database for the tool regions
 * the audit covers. The locator view model in mToolLocator is shared state: a subclass sets it
 * when it shows a locator window, and Close or OnConfirmed cancels it and clears it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public abstract class AbstractAuditConfirm : IAuditConfirmation
    {
        protected readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Not readonly, so a subclass can set it to null after invoking it.
        /// </summary>
        protected Action<List<WcfEventLog>> mCallback;
        protected readonly int mDrawer;
        protected readonly WcfAuditType mAudit;
        /// <summary>
        /// Holds a value only while a locator window is shown. Close uses that to tell whether
        /// anything was open.
        /// </summary>
        protected ToolLocatorVM mToolLocator;

        public abstract void Start();
        public abstract void OnConfirmed(bool isConfirmed);
        public bool CanAssumeConfirm { get; }

        public AbstractAuditConfirm(IDeviceInfo deviceInfo, Action<List<WcfEventLog>> returnConfirmedEvents,
            int drawerNum, WcfAuditType auditType, bool canAssumeConfirm = false)
        {
            mDeviceInfo = deviceInfo;
            mCallback = returnConfirmedEvents;
            mDrawer = drawerNum;
            mAudit = auditType;
            CanAssumeConfirm = canAssumeConfirm;
        }

        /// <summary>
        /// Opens its own connection for the query and disposes it when the method returns. Each
        /// pair is a tool id with its region, filtered by drawer. For MAINTAINED and STATUS, the
        /// query is further filtered by the maintenance or status type ids linked to the audit type
        /// id. NONE returns an empty list without querying regions.
        /// </summary>
        protected List<(int, WcfRoi)> GetToolsToConfirm()
        {
            using (var db = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                db.Open();
                switch (mAudit.ToolType)
                {
                    case ToolControlSystem.Enums.AuditToolTypes.NONE:
                        return new List<(int, WcfRoi)>();
                    case ToolControlSystem.Enums.AuditToolTypes.ISSUED:
                        RoiDb rdb1 = new RoiDb(db);
                        return rdb1.GetListIssuedForDrawer(mDrawer);
                    case ToolControlSystem.Enums.AuditToolTypes.MAINTAINED:
                        AuditTypeDb atdb = new AuditTypeDb(db);
                        var maintIds = atdb.GetMaintenanceTypeIdsForAuditTypeId(mAudit.Id);
                        RoiDb rdb2 = new RoiDb(db);
                        return rdb2.GetListMaintenancedForDrawer(mDrawer, maintIds.ToArray());
                    case ToolControlSystem.Enums.AuditToolTypes.ALERT:
                        RoiDb rdb3 = new RoiDb(db);
                        return rdb3.GetListAlertedForDrawer(mDrawer);
                    case ToolControlSystem.Enums.AuditToolTypes.STATUS:
                        var atdb2 = new AuditTypeDb(db);
                        var statIds = atdb2.GetStatusTypeIdsForAuditTypeId(mAudit.Id);
                        RoiDb rdb4 = new RoiDb(db);
                        return rdb4.GetListStatusedForDrawer(mDrawer, statIds.ToArray());
                }

                // Reached only for a tool type that has no case above.
                throw new NotImplementedException($"ToolType {mAudit.ToolType} not implemented");
            }
        }

        /// <summary>
        /// Returns true when a locator was open and has been cancelled, and false when there was
        /// nothing to close. A second call therefore returns false.
        /// </summary>
        public bool Close()
        {
            var wasOpen = mToolLocator != null;
            if (wasOpen)
            {
                mToolLocator?.HardCancel(ToolControlSystem.Enums.OverlayFinishTypes.UpdateError);
                mToolLocator = null;
            }

            return wasOpen;
        }
    }
}
