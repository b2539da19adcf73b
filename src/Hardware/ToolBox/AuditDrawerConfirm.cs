/*
 * Runs a whole-drawer audit confirmation. Start plays a sound chosen by the audit's tool type,
 * loads the regions of the tools to confirm, and launches one tool locator with Confirm and
 * Exception buttons. Either button calls OnConfirmed. That method builds a single drawer-level
 * confirmed or declined event log, hands it to the callback, and then closes the locator.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlOperations.EventLog.Events;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class AuditDrawerConfirm : AbstractAuditConfirm
    {
        public AuditDrawerConfirm(IDeviceInfo deviceInfo, System.Action<System.Collections.Generic.List<WcfEventLog>> returnConfirmedEvents,
            int drawerNum, WcfAuditType auditType, bool canAssumeConfirm)
            : base(deviceInfo, returnConfirmedEvents, drawerNum, auditType, canAssumeConfirm)
        {
        }

        public override void Start()
        {
            // Silence stays for NONE or any tool type without a case below, so a sound request is
            // still published.
            SoundFiles audit = SoundFiles.Silence;
            switch (mAudit.ToolType)
            {
                case AuditToolTypes.ISSUED:
                    audit = SoundFiles.Audit_7_Issued_Scan_OK_Match;
                    break;
                case AuditToolTypes.MAINTAINED:
                    audit = SoundFiles.Audit_14_Maintenance_Scan_OK_Match;
                    break;
                case AuditToolTypes.STATUS:
                case AuditToolTypes.ALERT:
                    audit = SoundFiles.Audit_12_Error_Scan_OK_Match;
                    break;
            }

            mDeviceInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(audit, null, SoundInfo.PlayOptions.None));
            // Only the regions are passed to the locator; the tool ids in the pairs are dropped.
            var rois = GetToolsToConfirm().Select(x => x.Item2).ToList();
            // When CanAssumeConfirm is set, a "(Close Drawer)" line is added under the Confirm
            // text. The same string serves as both label arguments.
            string buttonText = CanAssumeConfirm ? $"{GUIStrings.Confirm}\n(Close Drawer)" : GUIStrings.Confirm;
            var userFunctions = new System.Collections.Generic.List<IGenericUserFunction>
            {
                new GenericUserCommandVM(buttonText,
                    buttonText,
                    (Brush) Application.Current.FindResource("StdOkayBrush"),
                    () => { OnConfirmed(true); },
                    mDeviceInfo,
                    ConditionLocations.ConfirmAudit_Drawer,
                    HandlerType.Touch),
                new GenericUserCommandVM(GUIStrings.Exception,
                    GUIStrings.Exception,
                    (Brush) Application.Current.FindResource("StdAlertBrush"),
                    () => { OnConfirmed(false); },
                    mDeviceInfo,
                    ConditionLocations.ExceptionAudit_Drawer,
                    HandlerType.Touch),
            };
            // The locator receives the drawer, the device serial number and the audit's custom
            // text. The null argument is the slot where the per-tool audit passes its status text.
            mToolLocator =
                new ToolLocatorVM(mDeviceInfo, rois, mDrawer, mDeviceInfo.Device.SerialNumber, mAudit.CustomText.ToString(),
                    true, true, null, userFunctions);
            mToolLocator.Launch();
        }

        /// <summary>
        /// Confirmed and declined differ only in which drawer log the builder creates.
        /// </summary>
        public override void OnConfirmed(bool isConfirmed)
        {
            WcfEventLog eventLog;
            if (isConfirmed)
            {
                eventLog = AuditLogBuilder.DrawerConfirmed(mDeviceInfo.EventInfo, mDrawer, mAudit);
            }
            else
            {
                eventLog = AuditLogBuilder.DrawerDeclined(mDeviceInfo.EventInfo, mDrawer, mAudit);
            }

            // The callback receives a one-entry list.
            mCallback?.Invoke(new System.Collections.Generic.List<WcfEventLog> { eventLog });
            mCallback = null; // Callback is not to be called more than once.
            // The locator is cancelled only after the callback has run, so it is still open while
            // the callback executes.
            mToolLocator?.HardCancel(ToolControlSystem.Enums.OverlayFinishTypes.UpdateError);
            mToolLocator = null;
        }
    }
}
