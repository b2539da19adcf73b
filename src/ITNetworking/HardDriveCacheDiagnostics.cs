using Common;
using System.Diagnostics;
using ToolControlDevice.ITNetworking;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Enums;
using ToolControlOperations;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using System;
using ToolControlGUI;
using System.Windows.Controls;

namespace ToolControlDevice.ITNetworking
{
    public class HardDriveCacheDiagnostics
    {
        /// <summary>
        /// Main function to check if hard disk write cache settings are correct.
        /// Prompts the user to VISTA escalate the DeviceConfig.exe process to change settings if necessary.
        /// </summary>
        /// <param name="showMessageForNoAction"></param>
        /// <param name="suppressSimulatorRepair"></param>
        public static void CheckAndRepairCache(IDeviceInfo deviceInfo, bool showMessageForNoAction = false, bool suppressSimulatorRepair = true)
        {
            Log.Write("Checking for hard disk write cache disabled");

            // The comparison uses == true, so a null result from the checker falls through to the
            // later branches.
            if (HardDiskCacheChecker.CheckForCorrectHardDiskWriteCacheSettings() == true)
            {
                Log.Write("Confirmed hard disk write cache settings ok");

                // Advise the user the device is healthy if we're initializing a device.
                // Otherwise we don't want to trouble them with unnecessary pop ups.
                if (showMessageForNoAction)
                {

                    new MessageOverlayVM($"{GUIStrings.Confirmed}: {GUIStrings.HardDriveCacheSettings}", deviceInfo, null).Launch();
                }
            }

            // This still appears even if the machine has a valid ToolCT install.  Based on the dev standups this is a bug in our wmi implementation so
            // ignore if we are running in emulator.
            // Additionally, provide an override for when we're running the GUI in vs.
            else if ((deviceInfo.HardwareLayer?.IsSimulatedHardware == true || Debugger.IsAttached) && suppressSimulatorRepair)
            {
                Log.Write("Not notifying user of hard disk cache settings due to emulator/debugger");
                // Advise the user the device is healthy if we're initializing a device.
                // Otherwise we don't want to trouble them with unnecessary pop ups.
                if (showMessageForNoAction)
                {
                    new MessageOverlayVM($"{GUIStrings.CheckFailed}: {GUIStrings.HardDriveCacheSettings}\n{GUIStrings.Diagnostics}: {GUIStrings.DisabledForEmulator}", deviceInfo, null).Launch();
                }
            }
            else
            {
                // Prompt the user to repair cache settings.
                // We must VISTA escalate the DeviceConfig.exe process.
                new DiagnosticsButtonDialogVM(deviceInfo, new ConditionInfo(ConditionCodes.DEVICE_HARD_DRIVE_CACHE_CHANGE_PROMPT, ConditionLocations.DEVICE_HW_DIAGNOSTICS), $"{GUIStrings.CheckFailed}: {GUIStrings.HardDriveCacheSettings}.\n{GUIStrings.HardDriveCacheWarning}", $"{GUIStrings.Change} {GUIStrings.HardDriveCacheSettings}\n(🛡{GUIStrings.Elevated})", GUIStrings.Ignore, GUIStrings.Cancel, false, (isExecuting) => OnElevateToChangeHardDriveCacheSettingsResponse(isExecuting, deviceInfo)).Launch();

            }
        }

        private static void OnElevateToChangeHardDriveCacheSettingsResponse(bool? isExecuting, IDeviceInfo deviceInfo)
        {
            // A null result, meaning the dialog closed without a choice, is treated like Ignore
            // and logged.
            if (isExecuting == true)
            {
                // Set cache on.
                Log.Write("Launching elevated DeviceConfig.exe process to change hard drive disk cache settings");

                // An exception thrown while launching the elevated process is routed to the error
                // callback, which shows the error and logs a failed repair.
                ExceptionHelper.ExceptionHandlerErrorCallback(ConditionLocations.DEVICE_HW_DIAGNOSTICS_IGNORE,
                                                ci => 
                                                {
                                                    new ErrorMessageOverlayVM(ci, deviceInfo, null).Launch();
                                                    deviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DeviceHardDriveCacheRepairFailed(deviceInfo.EventInfo, ci.Condition.ToString()));
                                                },
                                                () => 
                                                {
                                                    // Launch DeviceConfig.exe elevated
                                                    OperatingSystemProcessHelper.LaunchElevatedProcess("DeviceConfig.exe", "-disk -s", true, ProcessWindowStyle.Hidden);
                                                    // Success is logged once the launch call returns
                                                    // without throwing. The disk change itself is not
                                                    // checked here.
                                                    deviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DeviceHardDriveCacheRepairSucceeded(deviceInfo.EventInfo));

                                                    new MessageOverlayVM("Restart required for changes to take effect.", deviceInfo, null).Launch();
                                                });


            }
            else
            {
                Log.Write(Log.Type.ERROR, "User selected to ignore hard drive disk cache settings prompt");
                deviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DeviceHardDriveCacheIgnored(deviceInfo.EventInfo));
            }
        }
    }
}
