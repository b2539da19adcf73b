/*
 * Turns the tool list of a legacy training import into tool-change updates for this device's
 * location, applies them in one local update as the current employee, and returns a short summary
 * with the count.
 */
using System.Collections.Generic;
using System.Data.Common;
using Common;
using MigrationLegacy.LegacyClasses;
using ToolControlDatabase;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
    public static class LegacyToolImporter
    {
        /// <summary>
        /// Imports a training data that the device provides
        /// </summary>
        /// <param name="legacyData">Data to import</param>
        /// <param name="info">Device Info</param>
        public static string ImportTrainingData(LegacyData legacyData, IDeviceInfo info)
        {
            // Every imported tool gets the same Individual issue behavior.
            var issueBehavior = IssueBehavior.Individual;
            var changes = new List<WcfToolChangeUpdate>();
            // An empty ToolList still runs the updater with no changes and reports a count of 0.
            foreach (var tool in legacyData.ToolList)
            {
                // Create an wcfToolMasterInfo
                var wcfToolMasterInfo = new WcfNewToolMasterInfo(-1, tool.PartNumber,
                    string.IsNullOrWhiteSpace(tool.ToolName) ? tool.PartNumber : tool.ToolName, -1, issueBehavior, null);
                // Create and wcfTool
                var wcftool = new WcfTool(-1, false, -1, -1, info.DeviceLocation.Id, info.DeviceLocation.Id, null, 
                                            null, null, null,
                                            tool.UserDefined01, tool.UserDefined02, decimal.One, null, null, tool.Tag);
                // Each tool pairs a new master record with a tool placed at this device's
                // location, carrying over its tag and user-defined fields. The master name falls
                // back to the part number when the tool name is blank.
                changes.Add(new WcfToolChangeUpdate(-1, wcftool, null, null, null, wcfToolMasterInfo));
            }
            new ToolChangeLocalUpdater(changes, info.EventInfo, info.UserDefinedFieldCache).Execute(info.CurrentEmployee.Id, info.EventManager, info.DbConnectionString, true);
            // Counts changes queued, one per tool, not rows confirmed written.
            return $"{GUIStrings.Import}: {changes.Count} {GUIStrings.Tools}";
        }
    }
}
