/*
 * Checks the device clock against the service's time server and whether the device's Windows NTP
 * setting points at that service, and configures the NTP client through an elevated
 * DeviceConfig.exe. UpdateTimeSyncStatus collects the service time, the local time and the NTP
 * server derived from the registry. It writes detail lines to the monitor, then finishes it with a
 * condition and state chosen by three things: whether the service time was read, whether the
 * offset is within 4 minutes 30 seconds, and whether the NTP server matches the service name.
 * ConfigureNtpServerClientWithPrompt refuses local addresses and asks for confirmation when the
 * service returns no time.
 */
using Common;
using System;
using System.Diagnostics;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using Win32RegistryHive = Microsoft.Win32.RegistryHive;



namespace ToolControlDevice.ServiceInterface
{
    public static class TimeSyncer
    {
        /// <summary>
        /// Prints the date, the time, the literal text GMT and the UTC offset, for example
        /// "GMT+01:00".
        /// </summary>
        const string dateFormat = "yyyy-MM-dd HH:mm:ss \"GMT\"zzz";

        /// <summary>
        /// Returns false only when the monitor is not the current-state type; in that case the
        /// monitor is finished with InvalidParameters before returning.
        /// </summary>
        public static bool UpdateTimeSyncStatus(string serviceName, DiagnosticTestMonitor baseMonitor)
        {
            var monitor = baseMonitor as DiagnosticsCustomCurrentStateTestMonitor;
            if (monitor != null)
            {
                DateTime? serviceTime;
                try
                {
                    // A failure here becomes a detail line and a null service time, so the
                    // no-service-time branch below decides the result.
                    serviceTime = TimeServerHelper.GetTimeServerTime(serviceName);
                }
                catch (Exception ex)
                {
                    monitor.UpdateDetails($"{GUIStrings.TimeServer} ({GUIStrings.Service}): {ex.Message}");
                    serviceTime = null;
                }

                DateTime deviceTime = DateTime.Now;

                string deviceServerCheckExceptionMsg = null;
                string myNtpServer;
                try
                {
                    myNtpServer = GetCurrentNtpServer();
                    // Null means the registry values did not line up as GetCurrentNtpServer
                    // requires; it is shown as not defined.
                    if (myNtpServer == null)
                        deviceServerCheckExceptionMsg = GUIStrings.NotDefined;
                }
                catch (Exception ex)
                {
                    Log.Write($@"Failed to read current NTP time server definition from registry: {ex}");
                    deviceServerCheckExceptionMsg = ex.Message;
                    myNtpServer = null;
                }

                if (serviceTime != null)
                {
                    TimeSpan timeAdjustment = deviceTime - serviceTime.Value;
                    // Duration drops the sign, so a device 3 minutes ahead or behind passes, and
                    // one 5 minutes off either way fails.
                    bool withinTolerance = timeAdjustment.Duration() <= new TimeSpan(0, 4, 30);

                    if (withinTolerance)
                    {
                        monitor.UpdateDetails(GUIStrings.TimeOK);
                    }
                    else
                    {
                        monitor.UpdateDetails(GUIStrings.TimeMismatch);
                    }


                    monitor.UpdateDetails($"{GUIStrings.TimeServer} ({GUIStrings.Service}): {serviceTime.Value.ToString(dateFormat)}");
                    AddDeviceDetails(monitor, deviceTime, deviceServerCheckExceptionMsg, myNtpServer, serviceName);

                    // The result depends on the NTP server and the tolerance. With no NTP server,
                    // the device gets a warning when within tolerance and a failure otherwise.
                    // When the NTP server is the service, it gets success or failure. When the NTP
                    // server differs, it gets a warning or a failure, with the same condition code
                    // in both cases.
                    if (myNtpServer == null)
                    {
                        if (withinTolerance)
                        {
                            monitor.Finish(ConditionCodes.DeviceTimeNotCurrentSmallAdjustment, DiagnosticsTestStateValues.SuccessWithWarning,
                                           monitor.DetailInfo);
                        }
                        else
                        {
                            monitor.Finish(ConditionCodes.DeviceTimeGreaterThanFiveMinutesDelayed, DiagnosticsTestStateValues.Failure,
                                           monitor.DetailInfo);
                        }
                    }
                    else if (myNtpServer.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (withinTolerance)
                        {
                            monitor.Finish(ConditionCodes.Ok, DiagnosticsTestStateValues.Success, monitor.DetailInfo);
                        }
                        else
                        {
                            monitor.Finish(ConditionCodes.DeviceTimeGreaterThanFiveMinutesDelayed, DiagnosticsTestStateValues.Failure,
                                           monitor.DetailInfo);
                        }
                    }
                    else
                    {
                        if (withinTolerance)
                        {
                            monitor.Finish(ConditionCodes.ServiceNtpServerDiffersFromDeviceNtpServerButTimeIsClose, DiagnosticsTestStateValues.Warning,
                                           monitor.DetailInfo);
                        }
                        else
                        {
                            monitor.Finish(ConditionCodes.ServiceNtpServerDiffersFromDeviceNtpServerButTimeIsClose, DiagnosticsTestStateValues.Failure,
                                           monitor.DetailInfo);
                        }
                    }
                }
                else
                {
                    AddDeviceDetails(monitor, deviceTime, deviceServerCheckExceptionMsg, myNtpServer, serviceName);

                    // Without a service time, failure is reported only when the device's own NTP
                    // source is the service that returned no time; the other two cases are
                    // warnings.
                    if (myNtpServer == null)
                    {
                        monitor.Finish(ConditionCodes.ServiceTimeServerNotFound, DiagnosticsTestStateValues.SuccessWithWarning,
                                       monitor.DetailInfo);
                    }
                    else if (myNtpServer.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        monitor.Finish(ConditionCodes.ServiceTimeServerNotFound, DiagnosticsTestStateValues.Failure,
                                       monitor.DetailInfo);
                    }
                    else
                    {
                        monitor.Finish(ConditionCodes.ServiceTimeServerNotFound, DiagnosticsTestStateValues.SuccessWithWarning,
                                       monitor.DetailInfo);
                    }
                }

                return true;
            }

            baseMonitor.Finish(ConditionCodes.InvalidParameters, "monitor is incorrect type", true);
            return false;
        }

        /// <summary>
        /// Returns the first comma-separated entry of the W32Time NtpServer value, trimmed, but
        /// only when it equals the Date/Time "0" server and the default value there is "0". For
        /// example, "timehost,0x9" gives "timehost", which must match "0" exactly, since the
        /// comparison is case-sensitive. Any read error, including a missing NtpServer value,
        /// returns null.
        /// </summary>
        static string GetCurrentNtpServer()
        {
            try
            {
                string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DateTime\Servers";
                string queryTimeServerName = RegistryHelper.GetRegistryValue(Win32RegistryHive.LocalMachine, path, "0");
                string useExternalNtp = RegistryHelper.GetRegistryValue(Win32RegistryHive.LocalMachine, path, "");
                path = @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters";
                string ntpServerName = RegistryHelper.GetRegistryValue(Win32RegistryHive.LocalMachine, path, "NtpServer")
                                                     .Split(',')[0]
                                                     .Trim();

                return ntpServerName.Equals(queryTimeServerName) && useExternalNtp.Equals("0")
                               ? ntpServerName
                               : null;
            }
            catch (Exception ex)
            {
                Log.Write($@"Failed to read current NTP time server definition from registry: {ex}");
                return null;
            }
        }

        public static void ConfigureNtpServerClient(string serverUrl)
        {
            Uri uri;
            // RelativeOrAbsolute accepts a bare host name such as "timehost". Rejecting quotes and
            // backslashes keeps the value inside its quoted command-line argument.
            if (Uri.TryCreate(serverUrl, UriKind.RelativeOrAbsolute, out uri) && serverUrl.IndexOfAny(new[] { '"', '\\' }) < 0)
            {
                var processInfo = OperatingSystemProcessHelper.CreateElevatedProcessStartInfo("DeviceConfig.exe", $"-time \"{serverUrl}\" -s", ProcessWindowStyle.Hidden);

                OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(ConditionLocations.TimeSyncerConfigureNtp,
                                                                           () => Process.Start(processInfo), true);
            }
            else throw new ArgumentException("Invalid server url");
        }

        /// <summary>
        /// Local addresses only show a message. If no time can be read from the server, the user is
        /// asked before configuring; otherwise the NTP client is configured at once.
        /// </summary>
        public static void ConfigureNtpServerClientWithPrompt(IDeviceInfo info, string serverUrl)
        {
            DateTime? time;
            time = null;

            if (NetworkHelper.IsLocalIpAddress(serverUrl))
            {
                new MessageOverlayVM(GUIStrings.CantSyncToLocalHost, info).Launch();
            }
            else
            {
                try
                {
                    time = TimeServerHelper.GetTimeServerTime(serverUrl);
                }
                catch (Exception ex)
                {
                    Log.Write($@"PromptForTimeServer: GetTimeServerTime returned an unexpected error so assuming the service is not configured as a time server.  {ex.Message}");
                    time = null;
                }

                if (!time.HasValue)
                {
                    // The dialog returns before the user answers; configuration happens later, in
                    // the callback, and only if the user confirms.
                    new DialogOverlayVM(GUIStrings.TimeSyncNotConfigured + " " + GUIStrings.ContinueAnywayPrompt, info,
                                        continueAnyway => OnTimeSyncConfirmation(continueAnyway, serverUrl)).Launch();
                }
                else
                {
                    ConfigureNtpServerClient(serverUrl);
                }
            }
        }

        static void OnTimeSyncConfirmation(bool continueAnyway, string serverUrl)
        {
            if (continueAnyway)
            {
                ConfigureNtpServerClient(serverUrl);
            }
        }

        /// <summary>
        /// Adds the device time line and a device time server line. That line shows the failure
        /// reason when there is no server, or marks the server as the service URL when it matches
        /// the service name, ignoring case.
        /// </summary>
        static void AddDeviceDetails(DiagnosticsCustomCurrentStateTestMonitor monitor, DateTime deviceTime, string deviceServerCheckExceptionMsg,
                                     string myNtpServer, string serviceName)
        {
            monitor.UpdateDetails($"{GUIStrings.DateTime} ({GUIStrings.Device}): {deviceTime.ToString(dateFormat)}");

            if (myNtpServer == null)
            {
                monitor.UpdateDetails($"{GUIStrings.TimeServer} ({GUIStrings.Device}): {GUIStrings.CheckFailed} ({deviceServerCheckExceptionMsg})");
            }
            else if (myNtpServer.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            {
                monitor.UpdateDetails($"{GUIStrings.TimeServer} ({GUIStrings.Device}): {myNtpServer} ({GUIStrings.ServiceUrl})");
            }
            else
            {
                monitor.UpdateDetails($"{GUIStrings.TimeServer} ({GUIStrings.Device}): {myNtpServer}");
            }
        }
    }
}
