/*
 * Updates the firmware of a Pi-based lock board. It combines the base Bootloader's command state
 * machine with file copies over a network share and Windows shell commands run over SSH. Start
 * either waits for a connection or asks for boot status, and connection events and the timeout
 * timer then drive the status query. ChangeDeviceBootMode checks the board's write filter and
 * boots it. ProgramAttemptStart copies the app bundle and either sends BEGIN_SELF_UPDATE or runs
 * the special certificate update on a background task. mSpecialCertificateUpdateActive is shared
 * by these paths: while it is set, connection changes are ignored, so the board's deliberate
 * reboots don't restart the state machine.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Renci.SshNet;
using ToolControlDevice.Hardware.Boot;
using ToolControlGUI;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.LockBoard_PI
{
    public class LockBoardPiBootloader : Bootloader
    {
        /// <summary>
        /// Handed to the base Bootloader together with COMMAND_RETRY_TIMEOUT_MILLISECONDS; how many
        /// sends this yields is decided there.
        /// </summary>
        private const int COMMAND_RETRY_ATTEMPTS = 1;
        private const int COMMAND_RETRY_TIMEOUT_MILLISECONDS = 8 * 1000; //8 seconds
        private const int CONNECTION_TIMEOUT_SECONDS = 8;
        /// <summary>
        /// Each wait for the board to connect lasts CONNECTION_TIMEOUT_SECONDS. With this reload
        /// value of 6, the board gets 6 × 8 = 48 seconds of waiting before OnConnectionTimeout
        /// falls back to checking the installed app over SSH.
        /// </summary>
        private const int CONNECTION_ATTEMPTS_RELOAD_VALUE = 6;
        /// <summary>
        /// Sent as the only payload byte of BEGIN_SELF_UPDATE.
        /// </summary>
        private const byte SELF_UPDATE_CONFIRM_BYTE = 0xA2;
        /// <summary>
        /// Wait allowed after BEGIN_SELF_UPDATE, twice the normal connection wait.
        /// </summary>
        private const int SELF_UPDATE_TIMEOUT_SECONDS = 16;
        /// <summary>
        /// Substring searched for in iotstartup output. It tells whether the board's app is
        /// installed and set as the startup app, and it picks out the app's line after the special
        /// update.
        /// </summary>
        private const string OUR_APP_PRODUCT_NAME = "Dortatro.ToolBoxLockBoardPi.CertV2";
        // The board's administrator account, for its share and SSH: app settings LockBoardUserName and LockBoardPassword.
        private static readonly string LOCK_BOARD_USER_NAME = ConfigurationManager.AppSettings["LockBoardUserName"];
        private static readonly string LOCK_BOARD_PASSWORD = ConfigurationManager.AppSettings["LockBoardPassword"];

        #region Member Variables

        // Because this device works in all circumstance between connect and disconnected we need to always know what it's actually waiting on.
        private TimerWithStatusUpdate mTimeoutTimer;
        /// <summary>
        /// Casts the base class's stored interface to the concrete HardwareInterface, so that
        /// StartConnecting, ResetConnection and Connected can be used.
        /// </summary>
        private HardwareInterface HardwareInterface => (HardwareInterface)mHardwareInterface;
        /// <summary>
        /// Connection waits left before the fallback. Every connect event reloads it to 6,
        /// OnConnectionTimeout decrements it, and the status messages show it halved.
        /// </summary>
        private int mRemainingConnectionTimeouts = CONNECTION_ATTEMPTS_RELOAD_VALUE;

        // Special certificate update
        private bool mSpecialCertificateUpdateActive;

        #endregion

        #region Construct/Destruct

        /// <summary>
        /// Expected version and checksum come from the LockBoardPi entries of firmwareVersions and
        /// go to the base class along with the retry timing above.
        /// </summary>
        public LockBoardPiBootloader(HardwareInterface hardwareInterface, FirmwareVersions firmwareVersions)
            : base("LockBoardPiBootloader", hardwareInterface, firmwareVersions.LockBoardPiVersion, firmwareVersions.LockBoardPiChecksum, COMMAND_RETRY_TIMEOUT_MILLISECONDS, COMMAND_RETRY_ATTEMPTS)
        {
            mTimeoutTimer = new TimerWithStatusUpdate();
        }

        protected override void OnHardwareInterfaceConnectionChanged(object sender, bool isConnected)
        {
            // The special update reboots the board several times on purpose. Reacting here would
            // call StartConnecting or send status queries in the middle of the SSH sequence, so
            // events are only logged.
            if (mSpecialCertificateUpdateActive)
            {
                Log.Write($"{mIdentifier}: Ignoring connection changed {isConnected} during special update");
            }
            else
            {
                if (isConnected)
                {
                    // Because this device works in all circumstance between connect and disconnected we need to always know what it's actually waiting on.
                    mRemainingConnectionTimeouts = CONNECTION_ATTEMPTS_RELOAD_VALUE;
                    // Only the two status-query states wait on a connection. The pending timer is
                    // stopped before the status request so it can't also fire OnConnectionTimeout.
                    switch (mCurrentState)
                    {
                        case BootLoaderStates.InitialBootStatusQuery:
                        case BootLoaderStates.FinalBootStatusQuery:
                            mTimeoutTimer.StopTimer();
                            SendBootStatusCommand();
                            break;
                    }
                }
                else
                {
                    // Ask for connect
                    HardwareInterface.StartConnecting();
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            // The base is disposed first. The timer is stopped before it is disposed, and the
            // field is nulled so a second Dispose skips it.
            if (mTimeoutTimer != null)
            {
                mTimeoutTimer.StopTimer();
                mTimeoutTimer.Dispose();
                mTimeoutTimer = null;
            }
        }
        #endregion

        #region Startup

        public override void Start(Action<ConditionInfo> callback)
        {
            // Only allowed from Idle. It stores the callback and enters InitialBootStatusQuery.
            // When not yet connected, nothing is sent here: the connection-changed handler sends
            // the status query once the link comes up, and otherwise the 8-second timer expires
            // into OnConnectionTimeout.
            if (mCurrentState == BootLoaderStates.Idle)
            {
                mResultsCallback = callback;
                mCurrentState = BootLoaderStates.InitialBootStatusQuery;

                //Here we don't know if we are talking to bootloader or the application. We can't send the command to initiate a Firmware download until we are certian we are talking to the
                //Bootloader. So we will send a bootloader status command. This is can only happen where we aren't already connected becasue we put the device to sleep at the end.
                if (HardwareInterface.Connected == false)
                {
                    // Arguments are the duration, the status text, the sink for countdown messages
                    // and the callback run on expiry.
                    mTimeoutTimer.StartTimer(
                        CONNECTION_TIMEOUT_SECONDS,
                        LocalizedText.GUIStrings.Connecting,
                        SendStatusMessage,
                        OnConnectionTimeout);
                }
                else
                {
                    SendBootStatusCommand();
                }
            }
            else
            {
                throw new InvalidOperationException("Attempt to BootDevice when a boot operation is already active");
            }
        }
        #endregion

        #region Timeouts/Retry

        private void OnConnectionTimeout()
        {
            // Worked count: the counter starts at 6. Timeouts one to five leave 5 down to 1, and
            // each restarts the 8-second wait; the sixth reaches 0 and runs the SSH check below.
            mRemainingConnectionTimeouts--;
            //Since we failed going into bootloader the PI will reset after trying for a few seconds (We're 1...><). See if we get reconnected
            if (mRemainingConnectionTimeouts > 0)
            {
                mTimeoutTimer.StartTimer(
                    CONNECTION_TIMEOUT_SECONDS,
                    GetConnectionAttemptMessage(),
                    SendStatusMessage,
                    OnConnectionTimeout);
            }
            else
            {
                // Prepare for Special update if we haven't persisted across 60 second countdown 
                try
                {
                    SendStatusMessage("Verifying installed app (~60 sec.)");
                    // Zero retries means a single SSH connect attempt. If the OS is unreachable,
                    // the exception lands in the catch below and the normal timeout path follows.
                    ExecuteLockboardCommand(0, client =>
                    {
                        SendStatusMessage($"Verifying installed app - startup app");
                        var iotStartupRaw = SendAndLogSshCommand(client, $"iotstartup list headed");
                        // The special update is flagged only when the app is missing from the list
                        // or isn't the headed startup app. When both checks pass, the return
                        // leaves the flag false.
                        if (!iotStartupRaw.Contains(OUR_APP_PRODUCT_NAME))
                        {
                            Log.Write(Log.Type.NON_FATAL, $"{mIdentifier}: Our application is not installed ... attempting to recover");
                        }
                        else
                        {
                            SendStatusMessage($"Verifying installed app - installed app");
                            var iotStartupStatusCommand = $"iotstartup startup headed";
                            var iotStartupStatusRaw = SendAndLogSshCommand(client, iotStartupStatusCommand);

                            if (!iotStartupStatusRaw.Contains(OUR_APP_PRODUCT_NAME))
                            {
                                Log.Write(Log.Type.NON_FATAL, $"{mIdentifier}: Our application is not set to startup ... attempting to recover");
                            }
                            else
                            {
                                // Continue with normal timeout
                                return;
                            }
                        }

                        mSpecialCertificateUpdateActive = true;
                    });
                }
                catch (Exception e)
                {
                    Log.Write(Log.Type.FATAL, $"{mIdentifier}: Failed to communicate with OS ... allow timeout: {e}");
                }

                if (mSpecialCertificateUpdateActive)
                {
                    SendStatusMessage($"Verifying installed app - re-installing");
                    // A null boot status makes ProgramAttemptStart take the special certificate
                    // branch rather than sending BEGIN_SELF_UPDATE.
                    ProgramAttemptStart(null);
                }
                else
                {
                    // Normal Timeout
                    SendStatusMessage($"{GUIStrings.Connecting} - {GUIStrings.Timeout}");
                    // The state tells which wait ran out: InitialBootStatusQuery means the first
                    // status query after Start never got an answer, and any other state reports
                    // the boot command timeout.
                    if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
                    {
                        //This should never happen but if it did it's a serious device hardware failure
                        Finished(ConditionCodes.PROG_FAILURE_BOOT_STATUS_TIMEOUT);
                    }
                    else
                    {
                        Finished(ConditionCodes.PROG_FAILURE_BOOT_COMMAND_TIMEOUT);
                    }
                }
            }
        }
        #endregion

        #region Bootloader State Machine

        protected override void ChangeDeviceBootMode(BootStatusResponse reportedBootStatus)
        {
            // Cleared only by the write-filter recovery path, which restarts the state machine
            // instead of booting.
            var bootDevice = true;

            //Note this point in code execution has several assumption; we know based on received device version that this is LockBoardPi and we know that DeviceHasCorrectFirmware is false
            ExecuteLockboardCommand(9, client =>
            {
                SendStatusMessage($"Verifying UWF (~30 sec)");
                // A disabled write filter is re-enabled and the board rebooted. The flag is held
                // through the 30-second sleep so the reboot's disconnect is ignored. It is then
                // cleared before StartConnecting, so the reconnect sends a fresh status query from
                // InitialBootStatusQuery.
                if (!IsUwfFilterEnabled(client))
                {
                    //Should have since device has correct firmware
                    mSpecialCertificateUpdateActive = true;
                    SendStatusMessage($"Enabling UWF");
                    Log.Write(Log.Type.NON_FATAL, $"{mIdentifier}: UWF unexpetedly diabled ... attempting to reenable");
                    SendAndLogSshCommand(client, $"uwfmgr filter enable", true);
                    SendAndLogSshCommand(client, $"shutdown /r /t 0");
                    SendStatusMessage($"Enabling UWF - Waiting for OS (~60 sec)");
                    Thread.Sleep(30000);
                    // Reset connection
                    HardwareInterface.ResetConnection();
                    mCurrentState = BootLoaderStates.InitialBootStatusQuery;
                    mSpecialCertificateUpdateActive = false;
                    HardwareInterface.StartConnecting();
                    // Do not boot ...waiting to begin again
                    bootDevice = false;
                }
                else
                {
                    // The clock is set only when the board reports boot mode. The date goes out as
                    // MM-dd-yyyy and the time as HH:mm, both from UtcNow with the invariant
                    // culture, so digits and separators don't follow local settings. Any failure
                    // is only logged, and booting continues.
                    if (reportedBootStatus.BootModeStatus == ToolControlHardware.Communication.Commands.BootStatusResponse.BootModeStatusValues.BOOT_MODE)
                    {
                        //Set UTC Date Time
                        //Note - date and time refers to our local date time. We convert to UTC prior to converting to string since months,
                        //       days, hours, minutes don't require year to resolve timezone conversion
                        try
                        {
                            SendStatusMessage("Setting OS Date and Time");
                            SendAndLogSshCommand(client, $"tzutil /s \"GMT Standard Time\"");
                            SendAndLogSshCommand(client, $"date {DateTime.UtcNow.Date.ToString("MM-dd-yyyy", System.Globalization.CultureInfo.InvariantCulture)}");
                            SendAndLogSshCommand(client, $"time {DateTime.UtcNow.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)}");
                        }
                        catch (Exception e)
                        {
                            Log.Write(Log.Type.NON_FATAL, $"{mIdentifier}: Failed to set date time ... not critical to operation ... move along: {e}");
                        }
                    }
                }
            });

            // The board resets after the boot command. The 8-second wait with OnConnectionTimeout
            // covers its return, and the connection-changed handler stops the timer once the board
            // reconnects in a status-query state.
            if (bootDevice)
            {
                Log.Write($"{mIdentifier}: Booting device");
                SendStatusMessage("Booting Device");
                SendBootExecuteCommand();
                //The device will reset so wait for it to come back from boot
                mTimeoutTimer.StartTimer(
                    CONNECTION_TIMEOUT_SECONDS,
                    GetConnectionAttemptMessage(),
                    SendStatusMessage,
                    OnConnectionTimeout);
            }
        }

        private string GetConnectionAttemptMessage()
        {
            var attemptMessage = "";
            if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
            {
                // Integer division halves the remaining count: 5 left shows [2], and 1 left shows
                // [0].
                attemptMessage = $"{GUIStrings.ResettingDevice} - {GUIStrings.WaitingForBoot} [{(mRemainingConnectionTimeouts / 2)}]";
            }
            else
            {
                attemptMessage = $"{GUIStrings.ProgramValidated} - {GUIStrings.WaitingForBoot} [{(mRemainingConnectionTimeouts / 2)}]";
            }
            return attemptMessage;
        }

        private string GetUpdateAttemptMessage()
        {
            // Same halved countdown as GetConnectionAttemptMessage, used for the wait after
            // BEGIN_SELF_UPDATE.
            return $"{GUIStrings.UpdateSystemSoftware} - {GUIStrings.WaitingForBoot} [{(mRemainingConnectionTimeouts / 2)}]";
        }

        protected override void OnBootProcessFinished(ConditionCodes result)
        {
            // Clears the pending command in the retry monitor and stops the timer before
            // reporting, with LOCK_BOARD_BOOTLOADER as the location.
            mRetryMonitor.CommandWasSuccessful();
            mTimeoutTimer.StopTimer();
            mResultsCallback?.Invoke(new ConditionInfo(result, ConditionLocations.LOCK_BOARD_BOOTLOADER, null));
        }

        protected override void ProcessBootStatus(BootStatusResponse reportedBootStatus)
        {
            /// If we are not Original Lock Board, process added BootStatusResponse
            if (FirmwareConsts.IsLockBoardPi(reportedBootStatus.Version, reportedBootStatus.StoredChecksum))
            {
                // Only a version and checksum recognized as the Pi board go on to base processing.
                // Any other board finishes with the other-device failure, and no update is
                // attempted on it.
                base.ProcessBootStatus(reportedBootStatus);
            }
            else
            {
                Log.Write($"Original Lock Board detected");
                Finished(ConditionCodes.PROG_FAILURE_TRYING_TO_UPDATE_OTHER_BT_DEVICE_WITH_THIS_FIRMWARE);
            }
        }

        protected override void ProgramAttemptStart(BootStatusResponse reportedBootStatus)
        {
            // Clears read-only and other attributes on the destination so the overwriting copy can
            // succeed. If that fails, for example because the file isn't there yet, it is logged
            // and the copy still runs. A missing source surfaces from File.Copy as
            // FileNotFoundException.
            void CopyFile(String sourcePath, String destPath)
            {
                try
                {
                    File.SetAttributes(destPath, FileAttributes.Normal);
                }
                catch (Exception e)
                {
                    Log.Write(Log.Type.NON_FATAL, $"{mIdentifier}: Failed to set file ({destPath}) attributes to normal (not read only): {e}");
                }

                // Needs a sliiight delay between because of the RO bits and copy
                Thread.Sleep(1000);

                File.Copy(sourcePath, destPath, true);
            }

            try
            {
                Log.Write($"{mIdentifier}: Copying update file");
                SendStatusMessage("Copying update file");

                // Relative path, so it resolves against the process's current directory.
                string sourceDirectory = @".\Firmware\";
                string sourceFileName = @"ToolBoxLockBoard_arm_Debug.appxbundle";
                string sourcePath = Path.Combine(sourceDirectory, sourceFileName);

                string destDirectory = @"\\172.17.2.1\c$\temp";
                string destFileName = @"ToolBoxLockBoard_arm_Debug.appxbundle";

                // Disconnecting should always happen in spite of an exception.
                NetworkShare.DisconnectFromShare(destDirectory, true);
                NetworkShare.ConnectToShare(destDirectory, "172.17.2.1\\" + LOCK_BOARD_USER_NAME, LOCK_BOARD_PASSWORD);

                var destPath = Path.Combine(destDirectory, destFileName);
                CopyFile(sourcePath, destPath);

                // A null status, as OnConnectionTimeout passes, or a version below
                // LockBoardPiNewCertVersion takes the special branch. A version at or above it
                // sends BEGIN_SELF_UPDATE and waits 16 seconds, using the same OnConnectionTimeout
                // countdown.
                if (reportedBootStatus?.Version >= FirmwareConsts.LockBoardPiNewCertVersion)
                {
                    NetworkShare.DisconnectFromShare(destDirectory);

                    Log.Write($"{mIdentifier}: Updating device");

                    //Send close connection and begin update command
                    SendCommandToDevice(HardwareCommands.BEGIN_SELF_UPDATE, new byte[] { SELF_UPDATE_CONFIRM_BYTE }, 0);

                    mTimeoutTimer.StartTimer(
                        SELF_UPDATE_TIMEOUT_SECONDS,
                        GetUpdateAttemptMessage(),
                        SendStatusMessage,
                        OnConnectionTimeout);
                }
                else
                {
                    // Older certificate (or unknown version) requires the special certificate update package
                    mSpecialCertificateUpdateActive = true;
                    // Path on the board's own disk, used only in SSH commands. The package itself
                    // first goes to the share's temp folder next to the bundle.
                    string provisioningPackagesDirectory = @"C:\Windows\Provisioning\Packages";
                    string packageFileName = @"ToolBoxLockBoardCertUpdate.ppkg";

                    SendStatusMessage("Copying special update file");
                    CopyFile(Path.Combine(sourceDirectory, packageFileName), Path.Combine(destDirectory, packageFileName));

                    NetworkShare.DisconnectFromShare(destDirectory);

                    // The timer is stopped so no connection timeout fires while the background
                    // task reboots the board. That task calls Finished on its final failure and
                    // restarts connecting on success.
                    mTimeoutTimer.StopTimer();
                    ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => ExecuteSpecialCertificateUpdate(provisioningPackagesDirectory, packageFileName));
                }
            }
            catch (FileNotFoundException e)
            {
                Log.Write(e);
                // A missing bundle or package in the Firmware folder maps to the missing-source
                // code. Any other failure, share access included, maps to the uncaught-exception
                // code.
                Finished(ConditionCodes.PROG_FAILURE_MISSING_SOURCE_DOWNLOAD);
            }
            catch (Exception e)
            {
                Log.Write(e);
                Finished(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION);
            }
        }

        private bool IsUwfFilterEnabled(SshClient client, bool nextSessionOnly = false)
        {
            var uwfConfig = SendAndLogSshCommand(client, $"uwfmgr get-config", true);
            // Process null chars before processing (screwy debug output)
            string uwfConfigWithoutNulls = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.ASCII.GetBytes(uwfConfig).Where(c => c != 0).ToArray());

            // With nextSessionOnly, only the text after the last "Next Session Settings" heading
            // is read, so a filter just enabled for the next boot counts. A line "Filter state:
            // ON" splits on ':' into " ON", which is trimmed to "ON". All returns true for an
            // empty sequence, so output with no "Filter state:" line reads as enabled.
            if (nextSessionOnly)
            {
                // Get config only gives Current session settings and NEXT session settings
                uwfConfigWithoutNulls = uwfConfigWithoutNulls.Split(new[] { "Next Session Settings" }, StringSplitOptions.None).Last();
            }

            // Only care about lines stating filter state...
            var filterEnableStates = uwfConfigWithoutNulls.Split('\n')
                .Where(fs => fs.Contains("Filter state:"))
                // Only care about the last part of the string ("Filter state: ON")
                .Select(fs => fs.Split(':').Last().Trim());
            // Return true if ALL states (we should only have one) are ON
            return filterEnableStates.All(fs => fs == "ON");
        }

        /// <summary>
        /// Runs one command on a client that is already connected and returns its output. The
        /// output, or any exception, is logged with the command text, and exceptions are rethrown.
        /// The ASCII round trip that strips null chars also turns non-ASCII characters into '?'.
        /// </summary>
        private string SendAndLogSshCommand(SshClient client, string command, bool removeInvalidCharactersBeforeLogging = false)
        {
            try
            {
                var result = client.CreateCommand(command).Execute();
                if (removeInvalidCharactersBeforeLogging)
                {
                    // Remove weird 0 chars
                    result = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.ASCII.GetBytes(result).Where(c => c != 0).ToArray());
                }
                Log.Write($"{mIdentifier}: SSH COMMAND - {command}{Environment.NewLine}{result}");
                return result;
            }
            catch (Exception e)
            {
                Log.Write($"{mIdentifier}: SSH COMMAND - {command}{Environment.NewLine}{e}");
                throw;
            }
        }

        /// <summary>
        /// Opens a new SSH session per call and retries the connect nConnectionRetries more times,
        /// 10 seconds apart: 9 gives up to 10 attempts and 90 seconds of sleep, while 0 gives one
        /// attempt. The last failure is rethrown. The client is disposed after the action, even if
        /// the action throws.
        /// </summary>
        private void ExecuteLockboardCommand(UInt32 nConnectionRetries, Action<SshClient> command)
        {
            // Connect via SSH
            using (SshClient client = new SshClient("172.17.2.1", LOCK_BOARD_USER_NAME, LOCK_BOARD_PASSWORD))
            {
                while (true)
                {
                    try
                    {
                        // Session setup
                        client.Connect();
                        break;
                    }
                    catch
                    {
                        if (nConnectionRetries <= 0)
                            throw;

                        nConnectionRetries--;
                        Thread.Sleep(10000);
                    }
                }

                command.Invoke(client);
            }
        }

        protected override void OnHardwareResponse(HardwareCommands command, byte[] payload)
        {
            // Note response is either to all zero packets or the actual command
            switch (mPreviousCommand)
            {
                // Replies are matched against the command sent last. A reply equal to ACK ORed
                // with that command marks it successful for the retry monitor, and other replies
                // leave it pending.
                case HardwareCommands.EXECUTE_APP:
                    {
                        if (command == (HardwareCommands.ACK | HardwareCommands.EXECUTE_APP))
                        {
                            mRetryMonitor.CommandWasSuccessful();
                        }
                    }
                    break;
                case HardwareCommands.REQUEST_BOOT_STATUS:
                    {
                        if (command == (HardwareCommands.ACK | HardwareCommands.REQUEST_BOOT_STATUS))
                        {
                            mRetryMonitor.CommandWasSuccessful();
                        }
                    }
                    break;
                case HardwareCommands.DATA_TO_INITIATE_UPDATE:
                    {
                        if (command == (HardwareCommands.ACK | HardwareCommands.DATA_TO_INITIATE_UPDATE))
                        {
                            mRetryMonitor.CommandWasSuccessful();
                        }
                    }
                    break;
                case HardwareCommands.BEGIN_SELF_UPDATE:
                    {
                        // For BEGIN_SELF_UPDATE only a NAK is acted on. payload[1] is read as the
                        // response code for the log, so a NAK payload shorter than two bytes would
                        // throw here.
                        if (command == HardwareCommands.NAK)
                        {
                            mRetryMonitor.CommandWasSuccessful();
                            Log.Write($"{HardwareCommands.BEGIN_SELF_UPDATE}: Unexpected response = {(HardwareResponseCodes)payload[1]}");
                            //This will cause timeout error code to get WWA. The user will have to try again.
                            Finished(ConditionCodes.PROG_FAILURE_MISSING_SOURCE_DOWNLOAD);
                        }
                    }
                    break;
            }

            // If we get a boot status response then process it.
            if (command == (HardwareCommands.ACK | HardwareCommands.REQUEST_BOOT_STATUS))
            {
                // Any boot status ACK is parsed and processed, whatever the last command was.
                ProcessBootStatus(new BootStatusResponse(payload));
            }
        }
        #endregion

        #region Special Certificate Update

        private void ExecuteSpecialCertificateUpdate(string provisioningPackagesDirectory, string packageFileName)
        {
            // One retry, so the whole sequence runs at most twice. Success sets -1 to leave the
            // loop. After the second failure, the flag is cleared and Finished runs on another
            // background task.
            var remainingRetries = 1;
            while (remainingRetries >= 0)
            {
                try
                {
                    SendStatusMessage("Preparing for Special Update - Connecting (~30 sec.)");
                    // Stage one disables the write filter for the next boot and reboots the board.
                    // The 30-second sleep gives the OS time to go down before the next set of
                    // connect attempts.
                    ExecuteLockboardCommand(9, PrepareAndExecuteSilentlyConfiguredSpecialCertificateUpdateOverSsh);
                    SendStatusMessage("Preparing for Special Update - Waiting on OS (~60 sec.)");
                    Thread.Sleep(30000);

                    SendStatusMessage("Cleaning Packages Directory - Verify no existing special update package");
                    var packageRemoved = false;
                    // Stage two: if a package with this name is already in the packages folder, it
                    // is deleted and the board rebooted. The dir output's lines are trimmed and
                    // joined into one string before the search.
                    ExecuteLockboardCommand(9, client =>
                    {
                        var directoryListing = string.Join("", SendAndLogSshCommand(client, $"dir {provisioningPackagesDirectory}").Split('\n').Select(line => line.Trim()));
                        if (directoryListing.Contains(packageFileName))
                        {
                            SendAndLogSshCommand(client, $"del {Path.Combine(provisioningPackagesDirectory, packageFileName)}");
                            SendAndLogSshCommand(client, $"shutdown /r /t 0");
                            packageRemoved = true;
                        }
                    });
                    if (packageRemoved)
                    {
                        SendStatusMessage("Cleaning Packages Directory - Waiting on OS (~60 sec.)");
                        Thread.Sleep(30000);
                    }

                    SendStatusMessage("Apply Special Update - Waiting on OS (~30 sec.)");
                    ExecuteLockboardCommand(9, client =>
                    {
                        SendStatusMessage("Apply Special Update - Verify UWF");
                        // Stage three needs the filter off after stage one's reboot. The package
                        // is copied from the temp folder into the packages folder, checked by a
                        // dir listing, and the board rebooted to install it.
                        if (IsUwfFilterEnabled(client))
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION, ConditionLocations.LOCK_BOARD_PI_SPECIAL_UPDATE_VERIFY_UWF_DISABLED, "UWF unexpectedly enabled"), null);
                        }

                        SendStatusMessage("Apply Special Update - Copy special update package");
                        SendAndLogSshCommand(client, $"xcopy /Y c:\\temp\\{packageFileName} {provisioningPackagesDirectory}");

                        SendStatusMessage("Apply Special Update - Verify special update package");
                        var directoryListing = string.Join("", SendAndLogSshCommand(client, $"dir {provisioningPackagesDirectory}").Split('\n').Select(line => line.Trim()));
                        if (!directoryListing.Contains(packageFileName))
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION, ConditionLocations.LOCK_BOARD_PI_SPECIAL_UPDATE_VERIFY_PACKAGE_COPIED, "Package file failed to move to packages directory"), null);
                        }

                        SendStatusMessage("Apply Special Update - Installing (~30 sec.)");
                        SendAndLogSshCommand(client, $"shutdown /r /t 0");
                    });
                    Thread.Sleep(30000);

                    SendStatusMessage("Finalizing Special Update - Waiting for OS (~60 sec.)");
                    ExecuteLockboardCommand(9, client =>
                    {
                        string appFullName = null;
                        // Stage four polls up to 20 times, 2 seconds apart, for about 40 seconds,
                        // looking for a headed app line that contains the product name. The text
                        // after that line's last ':' is the full name passed to iotstartup add.
                        for (var appRetries = 20; appRetries > 0; appRetries--)
                        {
                            SendStatusMessage("Finalizing Special Update - Verify Update (~ 60 sec.)");
                            var appLine = SendAndLogSshCommand(client, $"iotstartup list headed").Split('\n').FirstOrDefault(line => line.Contains(OUR_APP_PRODUCT_NAME));
                            appFullName = appLine?.Split(':').Last().Trim();
                            if (appFullName != null)
                            {
                                break;
                            }
                            Log.Write($"{mIdentifier}: App not found. Retries left = {appRetries}");
                            Thread.Sleep(2000);
                        }

                        if (appFullName == null)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION, ConditionLocations.LOCK_BOARD_PI_SPECIAL_UPDATE_VERIFY_INSTALL, "Failed to install package file"), null);
                        }

                        SendStatusMessage("Finalizing Special Update - Set Startup App");
                        SendAndLogSshCommand(client, $"iotstartup add headed {appFullName}");
                        if (!SendAndLogSshCommand(client, $"iotstartup startup headed").Contains(OUR_APP_PRODUCT_NAME))
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION, ConditionLocations.LOCK_BOARD_PI_SPECIAL_UPDATE_VERIFY_INSTALL, "Failed to switch to updated startup app"), null);
                        }

                        SendStatusMessage("Finalizing Special Update - Cleanup update file");
                        SendAndLogSshCommand(client, $"del {Path.Combine(provisioningPackagesDirectory, packageFileName)}");
                        var remainingPackages = SendAndLogSshCommand(client, $"dir {provisioningPackagesDirectory}").Replace("\n", "");
                        SendStatusMessage("Finalizing Special Update - Verify cleanup");
                        if (remainingPackages.Contains(packageFileName))
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION, ConditionLocations.LOCK_BOARD_PI_SPECIAL_UPDATE_VERIFY_CLEANUP, "Package file failed to delete from packages directory"), null);
                        }

                        SendStatusMessage("Finalizing Special Update - UWF Enable");
                        SendAndLogSshCommand(client, $"uwfmgr filter enable", true);
                        // The filter is enabled for the next session only, so only the Next
                        // Session Settings block is checked. The final reboot puts it into effect.
                        var uwfEnabled = IsUwfFilterEnabled(client, true);
                        SendStatusMessage("Finalizing Special Update - Verify UWF Enable");
                        if (!uwfEnabled)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION, ConditionLocations.LOCK_BOARD_PI_SPECIAL_UPDATE_VERIFY_UWF_ENABLED, "UWF failed to re-enable"), null);
                        }

                        SendStatusMessage("Finalizing Special Update - Waiting for OS (~60 sec.)");
                        SendAndLogSshCommand(client, $"shutdown /r /t 0");
                    });

                    // Success: the flag is cleared before reconnecting, so connection changes are
                    // handled normally again once the board is back.
                    remainingRetries = -1;
                    mSpecialCertificateUpdateActive = false;
                    Thread.Sleep(30000);
                    // Reset connection
                    HardwareInterface.ResetConnection();
                    HardwareInterface.StartConnecting();
                }
                catch (Exception e)
                {
                    // The first failure only logs and loops, so the whole sequence, including
                    // stage one, runs again from the start.
                    if (remainingRetries > 0)
                    {
                        Log.Write(Log.Type.FATAL, $"{remainingRetries} retries left ... using one now: {e}");
                        remainingRetries--;
                    }
                    else
                    {
                        Log.Write(e);
                        remainingRetries = -1;
                        mSpecialCertificateUpdateActive = false;
                        ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => Finished(ConditionCodes.PROG_FAILURE_UNCAUGHT_EXCEPTION));
                    }
                }
            }
        }

        /// <summary>
        /// Runs inside stage one's SSH session. Because the disable applies only from the next
        /// boot, the reboot that follows is what leaves the board unfiltered for removing and
        /// installing the package.
        /// </summary>
        private void PrepareAndExecuteSilentlyConfiguredSpecialCertificateUpdateOverSsh(SshClient client)
        {
            SendStatusMessage($"Preparing for Special Update - Disable UWF");
            // Disable UWF for next session so we can remove provisioning package if it's already applied
            SendAndLogSshCommand(client, $"uwfmgr.exe filter disable", true);
            // Re-Start to See Global Mode
            SendAndLogSshCommand(client, $"shutdown /r /t 0");
        }

        #endregion
    }
}
