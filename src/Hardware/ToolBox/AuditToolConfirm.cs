/*
 * Runs an audit confirmation one tool at a time. Start queues every tool id and region pair from
 * GetToolsToConfirm, or calls the callback with null straight away when there are none.
 * ShowLocatorWindow dequeues one pair, finds the matching tool in the tool collection, builds a
 * status text and launches a locator with Confirm and Exception buttons. Each button press reaches
 * OnConfirmed. It looks up location ids, records a confirmed or declined log, and closes the
 * locator. It then either shows the next queued tool or passes all collected logs to the callback
 * once the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlOperations.EventLog.Events;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class AuditToolConfirm : AbstractAuditConfirm
    {
        /// <summary>
        /// Collects one log per answered tool across the whole run. It is handed to the callback
        /// only after the last tool.
        /// </summary>
        private readonly List<WcfEventLog> mEventLogs = new List<WcfEventLog>();
        private readonly ObservableCollectionRange<ToolDisplay> mTools;
        /// <summary>
        /// Created in Start. Start must run before ShowLocatorWindow or OnConfirmed.
        /// </summary>
        private Queue<(int, WcfRoi)> mRoiQueue;
        /// <summary>
        /// The tool whose locator is currently shown. OnConfirmed reads it to build that tool's
        /// log.
        /// </summary>
        private ToolDisplay mCurrentTool;

        public AuditToolConfirm(IDeviceInfo deviceInfo, Action<List<WcfEventLog>> returnConfirmedEvents,
            int drawerNum,
            WcfAuditType auditType, ObservableCollectionRange<ToolDisplay> tools) : base(deviceInfo,
            returnConfirmedEvents, drawerNum, auditType)
        {
            // Tools are matched by Id against this collection each time a locator is shown and
            // each time an answer arrives.
            mTools = tools;
        }

        public override void Start()
        {
            // When there are no tools, for example with a NONE audit, the callback gets null
            // rather than an empty list.
            mRoiQueue = new Queue<(int, WcfRoi)>(GetToolsToConfirm());
            if (mRoiQueue != null && mRoiQueue.Count > 0)
            {
                ShowLocatorWindow();
            }
            else
            {
                mCallback(null);
            }
        }

        /// <summary>
        /// Called once per queued tool. Each call removes exactly one pair, so the sound is
        /// published again for every tool shown.
        /// </summary>
        private void ShowLocatorWindow()
        {
            switch (mAudit.ToolType)
            {
                case AuditToolTypes.ISSUED:
                    mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(
                        new SoundInfo(SoundFiles.Audit_8_Issued_Scan_Bad_Match, null, SoundInfo.PlayOptions.None));
                    break;
                case AuditToolTypes.MAINTAINED:
                    mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(
                        new SoundInfo(SoundFiles.Audit_15_Maintenence_Scan_Bad_Match, null, SoundInfo.PlayOptions.None));
                    break;
                case AuditToolTypes.STATUS:
                case AuditToolTypes.ALERT:
                    mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(
                        new SoundInfo(SoundFiles.Audit_13_Error_Scan_Bad_Match, null, SoundInfo.PlayOptions.None));
                    break;
            }

            var userFunctions = new List<IGenericUserFunction>();

            var roiTuple = mRoiQueue.Dequeue();
            var rois = new List<WcfRoi> { roiTuple.Item2 };
            // The pair's first item is the tool id matched against the collection.
            mCurrentTool = mTools.Where(t => t.Id == roiTuple.Item1)
                .FirstOrDefault();
            // The status text is the tool description, then the issued-tool description, then the
            // status description only when it is non-empty. For example, a tool with no status
            // gives two lines.
            var status = new StringBuilder(mCurrentTool.ToolDescriptionString)
                .Append(System.Environment.NewLine).Append(mCurrentTool.IssuedToolDescriptionString);
            if (!string.IsNullOrEmpty(mCurrentTool.StatusDescriptionString))
            {
                status.Append(Environment.NewLine).Append(mCurrentTool.StatusDescriptionString);
            }

            userFunctions.Add(new GenericUserCommandVM(GUIStrings.Confirm,
                GUIStrings.Confirm,
                (Brush) Application.Current.FindResource("StdOkayBrush"),
                () => { OnConfirmed(true); },
                mDeviceInfo,
                ConditionLocations.ConfirmAudit_Tool,
                HandlerType.Touch));
            userFunctions.Add(new GenericUserCommandVM(GUIStrings.Exception,
                GUIStrings.Exception,
                (Brush) Application.Current.FindResource("StdAlertBrush"),
                () => { OnConfirmed(false); },
                mDeviceInfo,
                ConditionLocations.ConfirmAudit_Tool,
                HandlerType.Touch));
            mToolLocator =
                new ToolLocatorVM(mDeviceInfo, rois, mDrawer, mDeviceInfo.Device.SerialNumber, mAudit.CustomText.ToString(),
                    true, true, status.ToString(), userFunctions);
            mToolLocator.Launch();
        }

        /// <summary>
        /// Runs once for each tool answer, between two ShowLocatorWindow calls.
        /// </summary>
        public override void OnConfirmed(bool isConfirmed)
        {
            int issuedLocationId;
            int? lastKnownLocationId = null;
            // The issued-tool details come from the collection entry with the current tool's id. A
            // null IssuedTool leaves the employee, location, generic location and work order
            // arguments null.
            var issuedTool = mTools.First(x => x.Id == mCurrentTool.Id).IssuedTool;

            // Opens a new connection. issuedLocationId is the location GetByChildLocationId
            // returns for the home location id. lastKnownLocationId is the same lookup for the
            // issued tool's location, and stays null when there is none.
            using(var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            { 
                conn.Open();
                var dbLocationGetter = new WcfLocationGetter(conn);
                issuedLocationId = dbLocationGetter.GetByChildLocationId(mCurrentTool.HomeLocation.Id).Id;
                if (issuedTool?.Location != null)
                { 
                    lastKnownLocationId = dbLocationGetter.GetByChildLocationId(issuedTool.Location.Id).Id;
                }
            }

            if (isConfirmed)
            {
                mEventLogs.Add(AuditLogBuilder.ToolConfirmed(
                    mDeviceInfo.EventInfo,
                    mCurrentTool.Id,
                    mCurrentTool.HomeLocation.Id,
                    issuedLocationId,
                    issuedTool?.Employee.Id,
                    issuedTool?.Location?.Id,
                    lastKnownLocationId,
                    issuedTool?.LocationGeneric?.Id,
                    issuedTool?.IssuedTool.WorkOrder,
                    mDrawer,
                    mAudit));
            }
            else
            {
                mEventLogs.Add(AuditLogBuilder.ToolDeclined(
                    mDeviceInfo.EventInfo,
                    mCurrentTool.Id,
                    mCurrentTool.HomeLocation.Id,
                    issuedLocationId,
                    issuedTool?.Employee.Id,
                    issuedTool?.Location?.Id,
                    lastKnownLocationId,
                    issuedTool?.LocationGeneric?.Id,
                    issuedTool?.IssuedTool.WorkOrder,
                    mDrawer,
                    mAudit));
            }

            // The current locator is cancelled before the next one is shown, so mToolLocator only
            // ever refers to one window.
            mToolLocator?.HardCancel(ToolControlSystem.Enums.OverlayFinishTypes.UpdateError);
            mToolLocator = null;

            // Each answer advances the queue by one. When it is empty the callback receives the
            // full list; for example, three queued tools give three logs.
            if (mRoiQueue.Count > 0)
            {
                ShowLocatorWindow();
            }
            else
            {
                mCallback(mEventLogs);
            }
        }
    }
}
