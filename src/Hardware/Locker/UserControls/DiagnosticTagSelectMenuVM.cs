/*
 * Offers one menu entry per candidate RFID diagnostic tag. Picking an entry saves that tag as the
 * device's diagnostic tag, then closes the menu, and after that the caller's callback runs.
 * SelectTag can also be called on its own.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.OverlayControls;
using ToolControlGUI.Shared;
using ToolControlOperations.EventLog.DbChange;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public class DiagnosticTagSelectMenuVM : AbstractDeviceMenuVM 
    {
        public DiagnosticTagSelectMenuVM(List<string> tagCandidates, IDeviceInfo info, Action callback) : base(info, $"{GUIStrings.Select}: {GUIStrings.Diagnostics} {GUIStrings.Tag}")
        {
            mCallback = callback;
            foreach (string tag in tagCandidates)
            {
                // The foreach variable is fresh per iteration, so each entry's lambda keeps its
                // own tag; duplicate candidates give duplicate entries.
                mMenuOptionsCollection.Add(new MainMenuItem(tag, () => SelectTagExecute(tag), ConditionLocations.DiagnosticTagSelectMenuVM));   
            }
        }
        
        protected override void OnFinished()
        {
            base.OnFinished();
            mCallback?.Invoke();
        }

        public static void SelectTag(string newTag, IDeviceInfo deviceInfo)
        {
            var currentTag = deviceInfo.DeviceParameters.RfidDiagnosticTag;
            // Choosing the current tag changes nothing and logs no event.
            if (currentTag != newTag)
            {
                Log.Write($"Changing RFID Diagnostic tag from {currentTag} to {newTag}");
                using (DbConnection conn = DalFactory.GetDbConnection(deviceInfo.DbConnectionString))
                {
                    // The database is written first, so if that throws, the in-memory parameter
                    // and the event log stay unchanged.
                    conn.Open();
                    var parameterDb = new DeviceParametersDb(conn);
                    parameterDb.UpdateSingleParameter(ParameterNamesDevice.RfidDiagnosticTag, newTag);
                }

                deviceInfo.DeviceParameters.RfidDiagnosticTag = newTag;
                deviceInfo.SaveEventLogToDatabase(ParameterLogBuilder.RFIDDiagnosticTagChanged(deviceInfo.EventInfo, currentTag, newTag));
            }
        }
        
        private void SelectTagExecute(string tag)
        {
            Log.Write($"User input: {tag}");
            SelectTag(tag, mDeviceInfo);
            OnFinished();
        }

        private readonly Action mCallback;
    }
}
