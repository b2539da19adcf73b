/*
 * Drives flashing a device from an S-record file on top of the shared status and boot-mode
 * handling. A programming attempt checks the attempt counter and the file, then sends an erase.
 * The erase response starts sending data records one at a time: each program response pulls the
 * next record from the parser's lazy enumerator and sends it. When the records run out, a
 * four-zero-byte program command finalizes, and its response starts a new status query that the
 * base class judges. Every response first acknowledges the retry monitor if it matches the last
 * command sent, then goes through the state switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Boot
{
    /// <summary>Shared bootloader programming logic among devices that program from S19 srec files.</summary>
    public abstract class BootLoaderFlashProgram : Bootloader
    {
        /// <summary>Byte sent to confirm the intent to erase memory.</summary>
        private const byte BOOT_ERASE_CONFIRM_BYTE = 0xa5;
        /// <summary>Ignore programming progress updates if percentage is less than this value over the last update.</summary>
        private const int STATUS_UPDATE_PERCENT_CHANGE = 10;
        /// <summary>
        /// The parser keeps its file open until this enumerator finishes or is disposed, so it must
        /// be disposed to release the file.
        /// </summary>
        private IEnumerator<byte[]> mProgramIterator;
        private readonly string mSRecordFileName;
        /// <summary>
        /// Counts records handed out by the iterator since it was created; reset when a new
        /// iterator is made.
        /// </summary>
        private int mLinesProgrammed;
        /// <summary>
        /// Counts every text line of the file, including records the parser skips, so it only
        /// approximates the number of records sent.
        /// </summary>
        private int mProgrammingFileLineCount;
        /// <summary>
        /// Baseline for the ten-percent reporting threshold.
        /// </summary>
        private int mLastReportedProgrammingPercentage;
        /// <summary>
        /// Used only for the erase command; other commands use the standard timeout.
        /// </summary>
        private readonly int mEraseTimeoutMillisecs;
        /// <summary>Default constructor.
        /// </summary>
        /// <param name="identity">Unique name for this bootloader class.</param>
        /// <param name="hwInterface">Hardware interface to use to communicate with the device.</param>
        /// <param name="version">Expected boot loader version.</param>
        /// <param name="checksum">Expected boot loader checksum.</param>
        /// <param name="sRecordFileName">Path to flash programming file in srec s19 format.</param>
        /// <param name="standardTimeoutMillisecs">Number of milliseconds to wait for hardware to respond to requests,
        /// 0 to skip hardware retry mechanism.</param>
        /// <param name="eraseTimeoutMillisecs">Erase command wait before timeout.</param>
        /// <param name="commandRetryAttempts">Retry attempt count if timeout needed.</param>
        public BootLoaderFlashProgram(string identity, IHardwareInterface hwInterface, ushort version, ushort checksum,
            string sRecordFileName, int standardTimeoutMillisecs, int eraseTimeoutMillisecs,
            int commandRetryAttempts) : base(identity, hwInterface, version, checksum, standardTimeoutMillisecs,
            commandRetryAttempts)
        {
            mSRecordFileName = sRecordFileName;
            mEraseTimeoutMillisecs = eraseTimeoutMillisecs;
        }
        /// <inheritdoc />
        protected override string LogCurrentState()
        {
            return $"Current State = {mCurrentState} programming line {mLinesProgrammed} / {mProgrammingFileLineCount} remaining attempts {mRemainingProgramAttempts}";
        }
        /// <inheritdoc />
        protected override void Finished(ToolControlSystem.Enums.ConditionCodes results)
        {
            // Reset programming iterator
            if (mProgramIterator != null)
            {
                // Releases the file; setting null makes the next SendNextProgramLine reopen it
                // from the first line.
                mProgramIterator.Dispose();
                mProgramIterator = null;
            }
            // Call parent
            base.Finished(results);
        }
        #region Private methods
        /// <summary>Send status update with new percentage if percentage change meets update threshold.</summary>
        private void UpdateProgrammingStatus()
        {
            // A zero line count would divide by zero, so no progress is reported then.
            if (mProgrammingFileLineCount != 0)
            {
                // The first record of a pass always reports 0 percent and resets the baseline from
                // any earlier attempt.
                if (mLinesProgrammed == 0)
                {
                    mLastReportedProgrammingPercentage = 0;
                    SendStatusMessage($"{ToolControlSystem.LocalizedText.GUIStrings.Programming}: {mLastReportedProgrammingPercentage}%");
                    return;
                }
                // Worked example: with 200 lines and 21 sent, this is 10.5 percent, which reaches
                // 0 + 10, so 10 is reported. The next report needs at least 20 percent, which is
                // 40 lines.
                double currentPercentage = ((double)mLinesProgrammed / mProgrammingFileLineCount) * 100.0;
                if (currentPercentage >= (mLastReportedProgrammingPercentage + STATUS_UPDATE_PERCENT_CHANGE))
                {
                    // Truncated, so the next threshold is counted from the whole percentage
                    // actually shown.
                    mLastReportedProgrammingPercentage = (int)currentPercentage;
                    SendStatusMessage($"{ToolControlSystem.LocalizedText.GUIStrings.Programming}: {mLastReportedProgrammingPercentage}%");
                }
            }
        }
        /// <summary>Creates program iterator and sends the next boot program line to hardware, or sends the final programming
        /// step command.</summary>
        private void SendNextProgramLine()
        {
            try
            {
                // The first call after an erase counts the lines and opens a fresh enumerator.
                if (mProgramIterator == null)
                {
                    // Reads the whole file once just to get the denominator for progress.
                    mProgrammingFileLineCount = File.ReadLines(mSRecordFileName).Count();
                    mLinesProgrammed = 0;
                    mProgramIterator = SFileParser.ReadDataFromSFile(mSRecordFileName).GetEnumerator();
                }
                // Advancing parses the next S1, S2 or S3 record and can throw FormatException for
                // a bad first character or a checksum mismatch.
                if (mProgramIterator.MoveNext())
                {
                    // Progress is computed before the counter increments, so it reflects records
                    // already sent.
                    UpdateProgrammingStatus();
                    SendProgramLineCommand(mProgramIterator.Current);
                    mLinesProgrammed++;
                    return;
                }
                Common.Log.Write($"{mIdentifier}: Programming: complete");
                // The state changes before sending, so the coming program response goes to the
                // finalize branch instead of asking for another line.
                mCurrentState = BootLoaderStates.ProgrammingFinalize;
                // Uses the same program command with a four-byte zero payload to mark the end of
                // the data.
                SendBootProgramCompleteCommand();
            }
            catch (FileNotFoundException ex)
            {
                Common.Log.Write($"{mIdentifier}: {ex.Message}");
                // Can still happen if the file disappears after ProgramAttemptStart checked that
                // it exists.
                Finished(ToolControlSystem.Enums.ConditionCodes.MissingFile);
            }
            catch (FormatException ex)
            {
                Common.Log.Write($"{mIdentifier}: {ex}");
                Finished(ToolControlSystem.Enums.ConditionCodes.FormatInvalid);
            }
            catch (Exception ex)
            {
                Common.Log.Write($"{mIdentifier}: {ex}");
                // Reports through OnBootProcessFinished directly rather than through Finished.
                OnBootProcessFinished(ToolControlSystem.Enums.ConditionCodes.UNHANDLED_EXCEPTION);
            }
        }
        #endregion
        #region Event handling
        /// <summary>Main message handler during active boot operation.</summary>
        /// <param name="command">Message type.</param>
        /// <param name="payload">Message payload.</param>
		protected void ProcessBootloaderResponse(HardwareCommands command, byte[] payload)
        {
            try
            {
                switch (command)
                {
                    case HardwareCommands.BootloaderEraseResponse:
                        // An erase response in any other state is ignored.
                        if (mCurrentState == BootLoaderStates.Erasing)
                        {
                            Common.Log.Write($"{mIdentifier}: Received flash erase response");
                            mCurrentState = BootLoaderStates.Programming;
                            // Reset programming iterator
                            if (mProgramIterator != null)
                            {
                                // A leftover enumerator from an earlier attempt is dropped so the
                                // new pass starts at the file's first record.
                                mProgramIterator.Dispose();
                                mProgramIterator = null;
                            }
                            // Send first program command
                            SendNextProgramLine();
                        }
                        break;
                    case HardwareCommands.BootloaderProgramResponse:
                        // Each program response sends the next record, so only one record is in
                        // flight at a time.
                        if (mCurrentState == BootLoaderStates.Programming)
                        {
                            // Continue programming sequence
                            SendNextProgramLine();
                        }
                        else if (mCurrentState == BootLoaderStates.ProgrammingFinalize)
                        {
                            Common.Log.Write($"{mIdentifier}: Received final flash programming response");
                            SendStatusMessage($"{ToolControlSystem.LocalizedText.GUIStrings.Programming} 100%");
                            // Returning to InitialBootStatusQuery lets the base status handling
                            // check version and checksums again. If they still do not match,
                            // ProgramAttemptStart runs again and uses up another attempt.
                            mCurrentState = BootLoaderStates.InitialBootStatusQuery;
                            SendBootStatusCommand();
                        }
                        break;
                    case HardwareCommands.BootloaderStatusResponse:
                        // Status responses are handed to the base logic in every state; it acts
                        // only in the two query states.
                        ProcessBootStatus(new BootStatusResponse(payload));
                        break;
                    default:
                        // Unrelated traffic is logged as a warning only while a boot operation is
                        // active.
                        if (mCurrentState != BootLoaderStates.Idle)
                        {
                            Common.Log.Write(Common.Log.Type.WARN, $"Unexpected response during bootloader: {command}");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Common.Log.Write($"{mIdentifier}: {ex}");
                // Any failure while parsing a response ends the process with one result code.
                Finished(ToolControlSystem.Enums.ConditionCodes.ResponseProcessingFailed);
            }
        }
        /// <inheritdoc />
        protected override void ProgramAttemptStart(BootStatusResponse reportedBootStatus)
        {
            // The counter is decremented after the test: starting from 2, the first and second
            // calls proceed, the third fails and leaves the counter at -1.
            if (mRemainingProgramAttempts-- > 0)
            {
                // Start with erasing, programming follows the erase response
                if (File.Exists(mSRecordFileName))
                {
                    mCurrentState = BootLoaderStates.Erasing;
                    SendStatusMessage(ToolControlSystem.LocalizedText.GUIStrings.Erasing);
                    SendBootEraseCommand();
                }
                else
                {
                    Common.Log.Write(Common.Log.Type.ERR, $"{mIdentifier}: Missing programming file {mSRecordFileName}");
                    Finished(ToolControlSystem.Enums.ConditionCodes.MissingFile);
                }
            }
            else
            {
                Common.Log.Write(Common.Log.Type.ERR, "Exhausted programming attempts, failing");
                Finished(ToolControlSystem.Enums.ConditionCodes.ExhaustedAttempts);
            }
        }
        /// <inheritdoc />
        protected override void OnHardwareResponse(HardwareCommands command, byte[] payload)
        {
            // If the response is expected, notify Monitor
            switch (mPreviousCommand)
            {
                // Only a response that matches the command last sent stops the retry timer; any
                // other response leaves it running.
                case HardwareCommands.BootloaderStatus:
                    if (command == HardwareCommands.BootloaderStatusResponse)
                    {
                        mRetryMonitor.CommandWasSuccessful();
                    }
                    break;
                case HardwareCommands.BootloaderProgram:
                    if (command == HardwareCommands.BootloaderProgramResponse)
                    {
                        mRetryMonitor.CommandWasSuccessful();
                    }
                    break;
                case HardwareCommands.BootloaderErase:
                    if (command == HardwareCommands.BootloaderEraseResponse)
                    {
                        mRetryMonitor.CommandWasSuccessful();
                    }
                    break;
            }
            // Every response is dispatched, whether or not it matched the previous command.
            ProcessBootloaderResponse(command, payload);
        }
        #endregion
        #region Hardware message interface
        private void SendBootEraseCommand()
        {
            // The erase carries a confirm byte and uses its own, separately configured timeout.
            SendCommandToDevice(HardwareCommands.BootloaderErase, new[] {BOOT_ERASE_CONFIRM_BYTE}, mEraseTimeoutMillisecs);
        }
        private void SendBootProgramCompleteCommand()
        {
            // Four zero bytes on the program command are what the finalize step sends.
            SendCommandToDevice(HardwareCommands.BootloaderProgram, new byte[4], mStandardTimeoutMillisecs);
        }
        private void SendProgramLineCommand(byte[] programLine)
        {
            // Each record is sent as the parser built it: a little-endian four-byte address
            // followed by its data bytes.
            SendCommandToDevice(HardwareCommands.BootloaderProgram, programLine, mStandardTimeoutMillisecs);
        }
        #endregion
    }
}
