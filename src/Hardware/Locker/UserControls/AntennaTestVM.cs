/*
 * Runs an RFID antenna diagnostic and lets the user edit the reader scan time. StartTest opens a
 * power relay through the system power controller. A background task then reads the reader
 * configuration, points the reader at each antenna in turn, scans for the current scan time and
 * checks whether the device's diagnostic tag was seen. It then restores automatic targeting and
 * closes the relay, and may offer unknown tags as the new diagnostic tag. Each step is a
 * DiagnosticTestMonitor made through TestMonitorFactory, and later steps start from relay command
 * callbacks, so the order is open relay, scan, restore, close relay, tag selection, finish. A
 * second menu steps the scan time in whole seconds and saves it to the database and the reader;
 * cancelling with unsaved changes asks first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using ThingMagic;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using static ToolControlDevice.Events;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlDevice.Hardware.RfidReaders.ThingMagicReader;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations.EventLog.DbChange;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
	public class AntennaTestVM : AbstractDiagnosticsVM
	{
		/// <summary>
		/// Each value names one kind of step; TestMonitorFactory casts it to int as the monitor id
		/// and picks its label and condition location from it.
		/// </summary>
		public enum DiagnosticTests
		{
			Instructions,
			ClearDiagnosticTag,
			StartTestSentinel,
			OpenPowerRelay,
			RfidReaderWholeScan,
			AntennaCheck,
			ClosePowerRelay,
			ReaderSettingsRestore,
			TagInterfaceRepair,
            ReaderScanEditMode,
        }

        #region Member Data

        private readonly ILockerHAL mHal;
		/// <summary>
		/// EPC values read during a run that the tag database does not know. They are gathered only
		/// when no diagnostic tag is defined, held without duplicates, cleared by StartTest and
		/// offered for selection after the relay closes.
		/// </summary>
		private readonly List<String> mDiagnosticTagCandidates = new List<String>();
        private readonly Action<Object> mCallback;
		private readonly IDeviceInfo mDeviceInfo;

		/// <summary>
		/// The monitor most recently made by SetupDiagnosticMonitor. Finish calls in callbacks and
		/// catch blocks apply to whichever step was set up last.
		/// </summary>
		private DiagnosticTestMonitor mCurrentMonitor;
		/// <summary>
		/// Start sentinel of the current run; FinishTest writes the overall result and failure
		/// details onto it.
		/// </summary>
		private DiagnosticTestMonitor mOverallTestMonitor;
		/// <summary>
		/// First failure of the run. UpdateTestFailureCode ignores later ones, so NoErrors at the
		/// end means the run passed.
		/// </summary>
		private ConditionCodes mTestResultCode;
		private String mFailureCodeDetails;
        /// <summary>
        /// ToggleRfidScanTimeEdit swaps the shown menu between this list and the edit menu below.
        /// </summary>
        private List<IMenuButtonProvider> mStandardMenuOptions;
        private List<IMenuButtonProvider> mAntennaScanTimeEditMenu;

        private bool mIsEditingRfidScanTime;

        private const String START_TEST_BUTTON_TEXT = "\u25B6";
        private const String CLEAR_DIAGNOSTICS_CARD_BUTTON_TEXT = "\U0001F4B3X";
        private const String EDIT_SCAN_TIME_BUTTON_TEXT = "\U0001F551\u270F";
        private const String EXIT_EDIT_SCAN_TIME_BUTTON_TEXT = "\U0001F551\u270F" + "X";
        private const String INCREASE_SCAN_TIME_BUTTON_TEXT = "\U0001F551" + "+";
        private const string DECREASE_SCAN_TIME_BUTTON_TEXT = "\U0001F551" + "-";
        private const String SAVE_SCAN_TIME_BUTTON_TEXT = "\U0001F551" + "\U0001F5AB";

        /// <summary>
        /// Scan time in milliseconds as last saved, or as loaded at construction. When it differs
        /// from mCurrentRfidReadSettings there are unsaved changes, which enables Save and makes
        /// cancel prompt.
        /// </summary>
        private int mInitialRfidReadSettings;
        /// <summary>
        /// Scan time being edited, changed in 1000 ms steps; test scans and the progress overlay
        /// use this value, not the saved one.
        /// </summary>
        private int mCurrentRfidReadSettings;
        #endregion


        /// <summary>
        /// Every listed step returns a new monitor; any other value throws NotImplementedException.
        /// AntennaCheck and ReaderScanEditMode append detail to their label. For Instructions,
        /// detail replaces the default text, and auto finish is allowed only for the plain header
        /// line with no detail.
        /// </summary>
        public static DiagnosticTestMonitor TestMonitorFactory(DiagnosticTests test, String detail = null)
		{
			switch (test)
			{
				case DiagnosticTests.ClearDiagnosticTag:
					return new DiagnosticTestMonitor(
						(int) test,
						GUIStrings.Clear + ": " + GUIStrings.Diagnostics + " " + GUIStrings.Tag,
						ConditionLocations.DiagnosticsEditTagClearRequest);
				case DiagnosticTests.StartTestSentinel:
					return new DiagnosticTestMonitor(
						(int) test,
						string.Format("{0} - {1} {2:T}", GUIStrings.Diagnostics, GUIStrings.Start, DateTime.Now),
						ConditionLocations.DiagnosticsEditTagStartRequest);
				case DiagnosticTests.OpenPowerRelay:
					return new DiagnosticTestMonitor(
						(int) test,
						GUIStrings.PowerStripRelay + ": " + GUIStrings.Open,
						ConditionLocations.DiagnosticsEditTagOpenRelay);
				case DiagnosticTests.RfidReaderWholeScan:
					return new DiagnosticTestMonitor(
						(int) test,
						GUIStrings.RfidReader + ": " + GUIStrings.Test,
						ConditionLocations.DiagnosticsEditTagOverallScan);
				case DiagnosticTests.AntennaCheck:
					return new DiagnosticTestMonitor(
						(int) test,
						GUIStrings.Scanning + ": " + GUIStrings.Port + " " + detail,
						ConditionLocations.DiagnosticsEditTagOverallScan);
				case DiagnosticTests.ClosePowerRelay:
					return new DiagnosticTestMonitor(
						(int) test,
						GUIStrings.PowerStripRelay + ": " + GUIStrings.Close,
						ConditionLocations.DiagnosticsEditTagCloseRelay);
				case DiagnosticTests.ReaderSettingsRestore:
					return new DiagnosticTestMonitor(
						(int) test,
						GUIStrings.Restore + ": " + GUIStrings.RfidReader + " " + GUIStrings.Options,
						ConditionLocations.DiagnosticsEditTagReaderSettingsRestore);
				case DiagnosticTests.TagInterfaceRepair:
					return new DiagnosticTestMonitor(
						(int) test,
						GUIStrings.RfidReader + ": " + GUIStrings.ResettingDevice,
						ConditionLocations.DiagnosticsEditTagRepairTagInterface);
                case DiagnosticTests.ReaderScanEditMode:
                    return new DiagnosticTestMonitor(
                        (int)test,
                        GUIStrings.RfidReader + ": " + GUIStrings.Editing + " " + GUIStrings.ScanTime + " " + detail,
                        ConditionLocations.AntennaDiagnosticScanTimeEdit,
                        hasTimer: false,
                        allowAutoFinish: true);
                case DiagnosticTests.Instructions:
					return new DiagnosticTestMonitor(
						(int) test,
						detail ?? GUIStrings.Instructions,
						ConditionLocations.AntennaTestShowInstruction,
						allowAutoFinish: detail == null);
				default:
					throw new NotImplementedException(test.ToString());
			}
		}

		/// <summary>
		/// Makes the monitor, adds it to the shown list and makes it current. Instruction lines
		/// pass autoStart false so they stay as unstarted text rows.
		/// </summary>
		private void SetupDiagnosticMonitor(DiagnosticTests test, String detail = null, bool autoStart = true)
		{
			mCurrentMonitor = TestMonitorFactory(test, detail);
			AddTestItem(mCurrentMonitor);
			if (autoStart) mCurrentMonitor.Start(true);
		}

		/// <summary>
		/// Only the first failure of a run is kept; for example, a missing reader followed by other
		/// errors still reports DeviceNotDefinedError.
		/// </summary>
		private void UpdateTestFailureCode(ConditionCodes failure, String details = null)
		{
			if (mTestResultCode != ConditionCodes.NoErrors) return;
			mTestResultCode = failure;
			mFailureCodeDetails = details;
		}

		/// <summary>
		/// Both scan time fields start from the device parameter, so nothing counts as unsaved
		/// until the user changes it. The standard menu is shown first.
		/// </summary>
		public AntennaTestVM(IDeviceInfo info, ILockerHAL hal, Action<Object> callback) : base(EnumStrings.LogActions_RfidAntennaTest, info)
		{
			mHal = hal;
			mCallback = callback;
			mDeviceInfo = info;
            mInitialRfidReadSettings = mDeviceInfo.DeviceParameters.RfidReadTimeMilliSecs;
            mCurrentRfidReadSettings = mInitialRfidReadSettings;

            mStandardMenuOptions = new List<IMenuButtonProvider>
            {
                new MainMenuItem(START_TEST_BUTTON_TEXT, () => StartTest(), ConditionLocations.DiagnosticsEditTagStartRequest),
                new MainMenuItem(CLEAR_DIAGNOSTICS_CARD_BUTTON_TEXT, () => ClearRfidDiagnosticsTagPromptUser(), ConditionLocations.DiagnosticsEditTagClearRequest),
                new MainMenuItem(EDIT_SCAN_TIME_BUTTON_TEXT, () => ToggleRfidScanTimeEdit(), ConditionLocations.AntennaDiagnosticScanTimeEdit)
            };

            mAntennaScanTimeEditMenu = new List<IMenuButtonProvider>
            {
                new MainMenuItem(EXIT_EDIT_SCAN_TIME_BUTTON_TEXT, () => ToggleRfidScanTimeEdit(), ConditionLocations.AntennaDiagnosticScanTimeEdit),
                new MainMenuItem(INCREASE_SCAN_TIME_BUTTON_TEXT, () => IncreaseRfidScanTime(), ConditionLocations.AntennaDiagnosticIncreaseScanTime),
                new MainMenuItem(DECREASE_SCAN_TIME_BUTTON_TEXT, () => DecreaseRfidScanTime(), ConditionLocations.AntennaDiagnosticDecreaseScanTime),
                new MainMenuItem(SAVE_SCAN_TIME_BUTTON_TEXT, () => SaveRfidScanTimeSetting(), ConditionLocations.AntennaDiagnosticSaveScanTimeSetting)
            };
            mMenuOptionsCollection = mStandardMenuOptions;
		}

        protected override bool MenuOptionSelectCommandCanExecute(IMenuButtonProvider option)
        {
            // The Save button stays disabled while the edited value equals the saved one.
            if (option.Location == ConditionLocations.AntennaDiagnosticSaveScanTimeSetting && mInitialRfidReadSettings == mCurrentRfidReadSettings) return false;
            return base.MenuOptionSelectCommandCanExecute(option);
        }

        private void ToggleRfidScanTimeEdit()
        {
            // Property change is raised so the bound menu swaps; the list is then rebuilt for the
            // new mode.
            mIsEditingRfidScanTime = !mIsEditingRfidScanTime;
            mMenuOptionsCollection = mIsEditingRfidScanTime ? mAntennaScanTimeEditMenu : mStandardMenuOptions;
            OnPropertyChanged(nameof(MenuOptionsCollection));
            ClearTestItems();
            if (mIsEditingRfidScanTime) ShowRfidScanEditText();
            else DisplayInstructions();
        }

        /// <summary>
        /// Rebuilds the whole edit screen on each change. extraMessage is attached to the monitor
        /// current at that point, the current scan time line, because each AddMonitor call moves
        /// mCurrentMonitor.
        /// </summary>
        private void ShowRfidScanEditText(String extraMessage = null)
        {
            ClearTestItems();
            SetupDiagnosticMonitor(DiagnosticTests.ReaderScanEditMode);
            void AddMonitor(String text) => SetupDiagnosticMonitor(DiagnosticTests.Instructions, text, autoStart: false);
            AddMonitor($"{EXIT_EDIT_SCAN_TIME_BUTTON_TEXT} : {GUIStrings.Exit}.");
            AddMonitor($"{GUIStrings.DeviceDefault} 8 sec.  {GUIStrings.Valid}: 6 - 20 sec.");
            // Integer division shows whole seconds; for example, 8500 ms shows as 8 sec.
            AddMonitor($"{GUIStrings.SavedValue} {mInitialRfidReadSettings / 1000} sec.");
            AddMonitor($"{GUIStrings.Current} {GUIStrings.ScanTime} : {mCurrentRfidReadSettings / 1000} sec.  {INCREASE_SCAN_TIME_BUTTON_TEXT}/{DECREASE_SCAN_TIME_BUTTON_TEXT} : {GUIStrings.Change}.");
            if (!string.IsNullOrEmpty(extraMessage)) mCurrentMonitor.UpdateDetails("** " + extraMessage + " **");
            // The unsaved warning line appears only while edited and saved values differ.
            if (mInitialRfidReadSettings != mCurrentRfidReadSettings) AddMonitor($"{GUIStrings.UnsavedChangesWarning}. {SAVE_SCAN_TIME_BUTTON_TEXT} : {GUIStrings.Save} {GUIStrings.Current} {GUIStrings.ScanTime}.");
        }

        /// <summary>
        /// At or above 20000 ms the value is left alone and an out-of-range note is shown; 19000
        /// steps to 20000 and the next press is refused. A loaded value above the limit, such as
        /// 25000, can only be decreased.
        /// </summary>
        private void IncreaseRfidScanTime()
        {
            if (mCurrentRfidReadSettings >= 20000) ShowRfidScanEditText(GUIStrings.OutOfRange);
            else
            {
                mCurrentRfidReadSettings += 1000;
                ShowRfidScanEditText($"{GUIStrings.Increase} {mCurrentRfidReadSettings / 1000} sec");
            }
        }

        /// <summary>
        /// Mirrors the increase rule at 6000 ms: 7000 steps to 6000 and the next press is refused.
        /// </summary>
        private void DecreaseRfidScanTime()
        {
            if (mCurrentRfidReadSettings <= 6000)  ShowRfidScanEditText(GUIStrings.OutOfRange);
            else
            {
                mCurrentRfidReadSettings -= 1000;
                ShowRfidScanEditText($"{GUIStrings.Decrease} : {mCurrentRfidReadSettings / 1000} sec");
            }
        }

        private void SaveRfidScanTimeSetting()
        {
            // Seconds are taken before the saved field is overwritten so the event log records
            // both old and new values.
            var oldSeconds = mInitialRfidReadSettings / 1000;
            var newSeconds = mCurrentRfidReadSettings / 1000;
            using (var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                conn.Open();
                var updater = new DeviceParametersDb(conn);
                Log.Write($"Saving {nameof(ParameterNamesDevice.RfidReadTimeMilliSecs)} of {mCurrentRfidReadSettings} to database");
                updater.UpdateSingleParameter(ParameterNamesDevice.RfidReadTimeMilliSecs, servicePort: mCurrentRfidReadSettings);
                // Marking the value saved comes after the database update, so if the update
                // throws, the saved value and the steps below are left unchanged.
                mInitialRfidReadSettings = mCurrentRfidReadSettings;
            }
            mDeviceInfo.SaveEventLogToDatabase(ParameterLogBuilder.RFIDReadTimeChanged(mDeviceInfo.EventInfo, oldSeconds, newSeconds));
            // The new time also goes straight to the reader, so it applies without reloading
            // device parameters.
            mHal.TagReaderInterface.MilliSecsToScan = mCurrentRfidReadSettings;
            ShowRfidScanEditText($"{GUIStrings.SavedValue} : {mCurrentRfidReadSettings / 1000} sec");
        }

        private void ClearRfidDiagnosticsTagPromptUser()
        {
            // Asks for confirmation; the answer arrives in OnClearRfidDiagnosticsTagPromptUser.
            new DialogOverlayVM($"{GUIStrings.Clear}: {GUIStrings.Diagnostics} {GUIStrings.Tag}?", mDeviceInfo, OnClearRfidDiagnosticsTagPromptUser).Launch();
        }

        private void OnClearRfidDiagnosticsTagPromptUser(bool response)
        {
            // Runs under the display handler on a background task. On yes, a fresh
            // ClearDiagnosticTag step is shown, SelectTag is called with null and the step
            // finishes with NoErrors. The second delegate marks the current monitor, if any, with
            // UnspecifiedError.
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.AntennaDiagnosticClearRequest, Info, () =>
            {
                Log.Write($"User response: {response}");
                if (response)
                {
                    ClearTestItems();
                    SetupDiagnosticMonitor(DiagnosticTests.ClearDiagnosticTag);
                    DiagnosticTagSelectMenuVM.SelectTag(null, mDeviceInfo);
                    mCurrentMonitor.Finish(ConditionCodes.NoErrors);
                }
            }, () => mCurrentMonitor?.Finish(ConditionCodes.UnspecifiedError));
        }

		public override void Activate()
		{
			// Puts the device into diagnostics mode while this screen is active; OnFinished
			// switches it back to Normal before calling the base and the callback.
			mDeviceInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
			DisplayInstructions();
		}

		protected override void OnFinished()
		{
			mDeviceInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
			base.OnFinished();
			mCallback?.Invoke(null);
		}

        protected override void CancelCommandExecute()
        {
            // With unsaved changes a dialog is launched instead of closing; OnCancelResponse
            // decides what happens next.
            if (mInitialRfidReadSettings != mCurrentRfidReadSettings) new DialogUnsavedChangesVM(Info, OnCancelResponse).Launch();
            else base.CancelCommandExecute();
        }

        private void OnCancelResponse(bool? toSave)
        {
            // Null means the user chose to stay, so nothing closes.
            if (!toSave.HasValue) Log.Write("User canceled close");
            else if (toSave.Value)
            {
                Log.Write("User selected save value");
                ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.AntennaDiagnosticSaveScanTimeSetting, Info, () =>
                {
                    SaveRfidScanTimeSetting();
                    // After saving, the two scan time fields are equal, so this call takes the
                    // base path instead of prompting again.
                    CancelCommandExecute();
                });
            }
            else
            {
                Log.Write("User selected discard value");
                base.CancelCommandExecute();
            }
        }

        private void DisplayInstructions()
        {
            // Shows the header line plus one line for each button of the standard menu.
            ClearTestItems();
            SetupDiagnosticMonitor(DiagnosticTests.Instructions, autoStart: false);
 			SetupDiagnosticMonitor( DiagnosticTests.Instructions, $"{START_TEST_BUTTON_TEXT} : {GUIStrings.RfidReader} {GUIStrings.Test}",  autoStart: false);
			SetupDiagnosticMonitor(DiagnosticTests.Instructions, $"{CLEAR_DIAGNOSTICS_CARD_BUTTON_TEXT} : {GUIStrings.Clear} {GUIStrings.Diagnostics} {GUIStrings.Tag}", autoStart: false);
            SetupDiagnosticMonitor(DiagnosticTests.Instructions, $"{EDIT_SCAN_TIME_BUTTON_TEXT} : {GUIStrings.RfidReader} {GUIStrings.ScanTime}", autoStart: false);
        }

		private void StartTest(bool isRefresh = false)
		{
			// Clears the result state and candidates from any earlier run before a new one begins.
			mTestResultCode = ConditionCodes.NoErrors;
			mFailureCodeDetails = null;
			ClearTestItems();
			mDiagnosticTagCandidates.Clear();
			SetupDiagnosticMonitor(DiagnosticTests.StartTestSentinel);
			// The sentinel shows the scan time in use and is kept as the overall monitor for
			// FinishTest.
			mCurrentMonitor.ReplaceDetails($"{GUIStrings.ScanTime}: {mCurrentRfidReadSettings / 1000} sec.");
			mOverallTestMonitor = mCurrentMonitor;

			ProcessActive = true;

			// send instructions to the physical board to cut power and wait
			OpenPowerRelay();
		}

		/// <summary>
		/// Without a power controller the step is marked DeviceNotDefinedError but scanning still
		/// goes ahead; this is not recorded in mTestResultCode. Otherwise the relay command runs
		/// and the chain continues from its callback.
		/// </summary>
		private void OpenPowerRelay()
		{
			SetupDiagnosticMonitor(DiagnosticTests.OpenPowerRelay);
		    if (mHal.SystemPowerControllerInterface == null)
		    {
                mCurrentMonitor.Finish(ConditionCodes.DeviceNotDefinedError, autoFinish: true);
                ScanTagsAndAnalyzeWrapped();
            }
            else mHal.SystemPowerControllerInterface.SendCommandToDevice(new SetRelayStateCommand(false, OnOpenPowerRelayResponse));
		}

		private void OnOpenPowerRelayResponse(CommandResults result)
		{
			// A failed relay command marks only this step; the scan still runs.
			mCurrentMonitor.Finish(result == CommandResults.Success ? ConditionCodes.NoErrors : ConditionCodes.CommandFailed, autoFinish: true);
			ScanTagsAndAnalyzeWrapped();
		}

		// Using this wrapper since there is so much process activity on display by ScanTagsAndAnalyze()
		// that seems risky to encapsulate within an abort method.  Need to keep track of errors on each antenna test anyway
		private void ScanTagsAndAnalyzeWrapped()
		{
			// The scan runs as a background task under the display handler so the
			// RfidDiagnosticTag location is covered.
			ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.RfidDiagnosticTag, mDeviceInfo, ScanTagsAndAnalyze);
		}

		// this is the core of the class.
		private void ScanTagsAndAnalyze()
		{
			// A missing reader gives one failed whole-scan step. Otherwise every antenna target
			// but AutoTargetAll is scanned, then AutoTargetAll is restored. Other exceptions are
			// logged against the current step and stop the antenna loop, but the restore is still
			// tried. ReaderException is rethrown to the outer catch, which marks CommandFailed
			// with Retry details and launches an interface repair.
			DiagnosticTestMonitor repairMonitor;
			try
			{
				if (mHal.TagReaderInterface == null)
				{
					SetupDiagnosticMonitor(DiagnosticTests.RfidReaderWholeScan);
					mCurrentMonitor.Finish(ConditionCodes.DeviceNotDefinedError, autoFinish: true);
					UpdateTestFailureCode(ConditionCodes.DeviceNotDefinedError);
				}
				else
				{
					RfidConfigSettings currentSettings = null;
					try
					{
						// The configuration is read first so the same settings can be restored
						// after each antenna has been targeted.
						currentSettings = ThingMagicReaderSettingsSerializer.DeserializeFromString(mHal.TagReaderInterface.GetConfigurationString());
                        // Enum values come in declared order, so ports are tested from lowest to
                        // highest enum value.
                        foreach (RfidAntennaTargetSettings antennaTarget in Enum.GetValues(typeof(RfidAntennaTargetSettings)).Cast<RfidAntennaTargetSettings>().Where(at => at != RfidAntennaTargetSettings.AutoTargetAll))
						{
							ConfigureReaderAndScanForTargetAntenna(antennaTarget, currentSettings);
						}
					}
					catch (ReaderException) { throw; }
					catch (Exception ex)
					{
						Log.Write(ex);
						UpdateTestFailureCode(ConditionCodes.UnspecifiedRfidReaderError);
						mCurrentMonitor.Finish(ConditionCodes.UnspecifiedRfidReaderError, ex.Message, true);
					}
					try
					{
						SetupDiagnosticMonitor(DiagnosticTests.ReaderSettingsRestore);
						RestoreReaderAntennaTargetSetting(currentSettings);
						mCurrentMonitor.Finish(autoFinish: true);
					}
					catch (ReaderException) { throw; }
					catch (Exception ex)
					{
						Log.Write(ex);
						UpdateTestFailureCode(ConditionCodes.UnspecifiedRfidReaderError);
						mCurrentMonitor.Finish(ConditionCodes.UnspecifiedRfidReaderError, ex.Message, true);
					}
				}
			}
			catch (ReaderException ex)
			{
				Log.Write(ex);
				mCurrentMonitor.Finish(ConditionCodes.CommandFailed, ex.Message, true);
				UpdateTestFailureCode(ConditionCodes.CommandFailed, GUIStrings.Retry);
				SetupDiagnosticMonitor(DiagnosticTests.TagInterfaceRepair);
				// The repair step is kept in a local so its result callback finishes that step
				// even after the relay close steps replace mCurrentMonitor.
				repairMonitor = mCurrentMonitor;
				new TagInterfaceRepair(mDeviceInfo, mHal, (x => OnTagInterfaceRepairResult(x, repairMonitor))).Launch();
				return;
			}
			finally
			{
				// Runs on every path, including after the repair launch returns, so the relay is
				// closed whatever the scan outcome.
				ClosePowerRelay();
            }
		}

		private void OnTagInterfaceRepairResult(bool repairSucceeded, DiagnosticTestMonitor monitor)
		{
			// A null monitor is tolerated and ignored.
			monitor?.Finish(repairSucceeded ? ConditionCodes.NoErrors : ConditionCodes.CommandFailed, autoFinish: true);
		}

		/// <summary>
		/// Tests one antenna: it sets the target in the settings, writes the configuration, shows a
		/// progress overlay for the scan time and reads tags for that long. The step passes only
		/// when the defined diagnostic tag is among the reads.
		/// </summary>
		private void ConfigureReaderAndScanForTargetAntenna(RfidAntennaTargetSettings antennaTarget, RfidConfigSettings settings)
		{
			var antennaTargetStr = ((int) antennaTarget).ToString();
			SetupDiagnosticMonitor(DiagnosticTests.AntennaCheck, antennaTargetStr);
			settings.AntennaTargetSetting = antennaTarget;
			mHal.TagReaderInterface.SetConfiguration(ThingMagicReaderSettingsSerializer.SerializeToString(settings));
			new ProgressBarOverlayVM($"{GUIStrings.Scanning}: {GUIStrings.Port} {(int) antennaTarget} ({mCurrentRfidReadSettings / 1000} sec)", null, Info, mCurrentRfidReadSettings).Launch();
			var readSet = mHal.TagReaderInterface.ReadTags(mCurrentRfidReadSettings);
			mCurrentMonitor.UpdateDetails($"{GUIStrings.TagCount}: {readSet.ReadTagInfoList.Count}");
			// Zero tags records NoRfidTagsFoundError with the port but does not finish the step.
			// With a defined diagnostic tag it then falls through to the mismatch case, whose code
			// is ignored because a failure is already kept.
			if (readSet.ReadTagInfoList.Count == 0) UpdateTestFailureCode(ConditionCodes.NoRfidTagsFoundError, antennaTargetStr);
			// The step fails whenever no diagnostic tag is defined, because there is nothing to
			// compare against.
			if (mDeviceInfo.DeviceParameters.RfidDiagnosticTag == null)
			{
				// if the device does not have a RFID diagnostics card defined, then we populate the candidate list
				var message = $"{GUIStrings.Diagnostics} {GUIStrings.Tag} {GUIStrings.NotDefined}";
				mCurrentMonitor.UpdateDetails(message);
				mCurrentMonitor.Finish(ConditionCodes.DiagnosticCardNotDefinedError, message, true);
				UpdateTestFailureCode(ConditionCodes.DiagnosticCardNotDefinedError, message);
				using (var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
				{
					conn.Open();
					TagDb tagDb = new TagDb(conn);
					// populate the candidate list we are going to offer user.
					foreach (RfidTagReadInfo rTag in readSet.ReadTagInfoList)
					{
						// need to verify any candidate tags are not known to be used by the locker
						if (tagDb.GetByTag(rTag.EpcTag) == null)
						{
							// use contains guard for multiple read of same tag
							if (!mDiagnosticTagCandidates.Contains(rTag.EpcTag)) mDiagnosticTagCandidates.Add(rTag.EpcTag);
						}
					}
				}
				// Returning here skips the position check, since there is no tag to match.
				return;
			}
			if (readSet.ReadTagInfoList.Any(t => t.EpcTag == mDeviceInfo.DeviceParameters.RfidDiagnosticTag))
			{
				mCurrentMonitor.Finish();
				return;
			}
			UpdateTestFailureCode(ConditionCodes.RfidTagPositionMismatchError, antennaTargetStr);
			mCurrentMonitor.Finish(ConditionCodes.RfidTagPositionMismatchError, autoFinish: true);
		}

		private void RestoreReaderAntennaTargetSetting(RfidConfigSettings settings)
		{
			// Only the antenna target is changed; the other settings are written back as read at
			// the start of the scan.
			settings.AntennaTargetSetting = RfidAntennaTargetSettings.AutoTargetAll;
			mHal.TagReaderInterface.SetConfiguration(ThingMagicReaderSettingsSerializer.SerializeToString(settings));
		}

		private void ClosePowerRelay()
		{
			// Mirrors OpenPowerRelay: a missing controller marks the step and moves on to tag
			// selection.
			SetupDiagnosticMonitor(DiagnosticTests.ClosePowerRelay);
            if (mHal.SystemPowerControllerInterface == null)
			{
                mCurrentMonitor.Finish(ConditionCodes.DeviceNotDefinedError, autoFinish: true);
                CheckForDefineDiagnosticsTag();
            }
            else mHal.SystemPowerControllerInterface.SendCommandToDevice(new SetRelayStateCommand(true, OnClosePowerRelayResponse));
		}

		private void OnClosePowerRelayResponse(CommandResults result)
		{
			mCurrentMonitor.Finish(result == CommandResults.Success ? ConditionCodes.NoErrors : ConditionCodes.CommandFailed, autoFinish: true);
			CheckForDefineDiagnosticsTag();
		}

		private void CheckForDefineDiagnosticsTag()
		{
			// Selection is offered only when no diagnostic tag is defined and at least one unknown
			// tag was read. The menu calls FinishTest when done; otherwise the test finishes
			// directly.
			if (mDeviceInfo.DeviceParameters.RfidDiagnosticTag == null && mDiagnosticTagCandidates.Count > 0)
			{
				new DiagnosticTagSelectMenuVM(mDiagnosticTagCandidates, mDeviceInfo, FinishTest).Launch();
			}
			else FinishTest();
		}

		private void FinishTest()
		{
			// Success depends only on whether any failure was recorded; this outcome is written to
			// the event log and shown on the sentinel with its details.
			Successful = mTestResultCode == ConditionCodes.NoErrors;
			mDeviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.AntennaDiagnostics(mDeviceInfo.EventInfo, Successful ? GUIStrings.Success : GUIStrings.Failed));
			if (mFailureCodeDetails != null) mOverallTestMonitor?.UpdateDetails(mFailureCodeDetails);
			mOverallTestMonitor?.Finish(mTestResultCode, mFailureCodeDetails, true);
			ProcessActive = false;
		}
    }
}
