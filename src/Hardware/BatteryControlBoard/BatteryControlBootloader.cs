using System;
using System.Linq;
using System.Threading.Tasks;
using ToolControlDevice.Hardware.Boot;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;
using ToolControlSystem;
using ToolControlDevice.Hardware.Commands;
using Common;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.BatteryControlBoard
{
    /// <summary>
    /// Programs the battery control board's firmware through its bootloader. Status queries are
    /// retried once, with a 2 second timeout.
    /// </summary>
    public class BatteryControlBootloader : BootLoaderFlashProgram
    {
        const int COMMAND_RETRY_ATTEMPTS = 1;
        /// <summary>
        /// The proper timeout to use here is not known, it is 0.5 seconds in battery control code but
        /// since there is no concrete evidence that the be control board takes 500 milliseconds to boot,
        /// this value is somewhat speculatively arrived at.  If evidence is discovered disputing the chosen
        /// value, then we should revert to this value, which should be proven by experiment at that time.
        /// </summary>
        const int COMMAND_RETRY_TIMEOUT_MILLISECONDS = 2000;
        /// <summary>
        /// Observation during during boot indicated that firmware requires some unknown amount of time between
        /// boot and useful communication.  Leaving this at 0.5 seconds requires at least two attempts and
        /// this value of 2.0 consistently exhibits only one attempt.  It is arrived at speculatively.
        /// </summary>
        const int DELAY_AFTER_BOOT_BEFORE_STATUS_QUERY_MILLISECONDS = 2000;

        /// <summary>
        /// The initial version of Legacy battery boot loader didn't detect invalid binary images.
        /// This old Garbage value can be used as a "signature" to detect legacy firmware.
        /// </summary>
        const ushort BOOTLOADER_LEGACY_LOCKED_CHECKSUM = 0xF680;

        public BatteryControlBootloader(HardwareInterface hardwareInterface, FirmwareVersions firmwareVersions)
            : base("BatteryControlBootloader",
                   hardwareInterface,
                   firmwareVersions.BatteryControlVersion,
                   firmwareVersions.BatteryControlChecksum,
                   new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.BatteryControlBootloader }).FullPath,
                   COMMAND_RETRY_TIMEOUT_MILLISECONDS,
                   DELAY_AFTER_BOOT_BEFORE_STATUS_QUERY_MILLISECONDS,
                   COMMAND_RETRY_ATTEMPTS)
        {

        }

        public override void Start(Action<ConditionInfo> callback)
        {
            mResultsCallback = callback;
            // The callback is stored before the state check, so a call that throws still replaces
            // the callback of the run in progress.
            if (mCurrentState != BootLoaderStates.Idle)
            {
                throw new System.InvalidOperationException("Started boot device when already in progress");
            }
            SendStatusMessage(ToolControlSystem.LocalizedText.GUIStrings.Connecting);
            mCurrentState = BootLoaderStates.InitialBootStatusQuery;
            SendBootStatusCommand();
        }

        protected override void ChangeDeviceBootMode(BootStatusResponse bootStatusResponse)
        {
            var statusMessage =
                mCurrentState == BootLoaderStates.InitialBootStatusQuery
                ? ToolControlSystem.LocalizedText.GUIStrings.ResettingDevice + " - " + ToolControlSystem.LocalizedText.GUIStrings.WaitingForBoot
                : ToolControlSystem.LocalizedText.GUIStrings.ProgramValidated + " - " + ToolControlSystem.LocalizedText.GUIStrings.WaitingForBoot;

            SendStatusMessage(statusMessage);
            // Runs on a worker thread because of the 2 second sleep between booting and the status
            // query. The query comes after the delay so the booted firmware can answer on the
            // first try.
            Task.Run(() =>
            {
                Log.Write("Booting battery control board");
                SendBootExecuteCommand();
                System.Threading.Thread.Sleep(DELAY_AFTER_BOOT_BEFORE_STATUS_QUERY_MILLISECONDS);
                SendBootStatusCommand();
            });
        }

        protected override void OnBootProcessFinished(ConditionCodes result)
        {
            // Reports the final result to the caller, tagged with the battery control bootloader
            // location.
            mRetryMonitor.CommandWasSuccessful();
            mResultsCallback?.Invoke(new ConditionInfo(result, ConditionLocations.BatteryControlBootloader));
        }

        /// <summary>
        /// Battery controller has a bug where it can't handle any interaction with the boot loader until 
        /// it is communicated with the desired firmware to boot.  This is rarely encountered because 
        /// the update sequence sends the desired firmware in most scenarios.  If the battery is updated 
        /// and then other controller firmware versions are found to be incorrect, the application would
        /// only observe this condition and be unable to update due to the hard coded validation.  In order
        /// to be able to recover from this condition without bypassing checksum validation entirely, this 
        /// unfortunate garbage checksum value is treated as a "signature" for legacy battery firmware only.
        /// In legacy case version alone is used for validation.
        /// </summary>
        /// <param name="reportedBootStatus"></param>
        /// <returns></returns>
        protected override bool BootStatusIsValid(BootStatusResponse reportedBootStatus)
        {
            // Firmware reporting this stored checksum is checked on version only.
            if (reportedBootStatus.StoredChecksum == BOOTLOADER_LEGACY_LOCKED_CHECKSUM)
            {
                Log.Write($"Legacy Battery Control Bootloader detected.  Skipping checksum verification.");
                return reportedBootStatus.Version == mExpectedVersion;
            }
            return base.BootStatusIsValid(reportedBootStatus);
        }

    }
}
