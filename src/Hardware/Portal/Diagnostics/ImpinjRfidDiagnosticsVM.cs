/*
 * Runs a diagnostics screen for an Impinj RFID portal. It reads tags on demand, lets the operator
 * step, maximise or pick transmit power and receive sensitivity for each enabled antenna port,
 * saves or reverts those antenna settings, and toggles green and red andon lights. Antenna edits
 * go to the live reader at once through QuerySettings and ApplySettings. AntennaSettingsIsChanged
 * then marks them unsaved until Save writes the reader's configuration string to the database and
 * device parameters, or Cancel reapplies the stored string. RefreshAntennaSettings loads the power
 * and sensitivity tables and the antenna display list from the reader, and the step and select
 * handlers rely on those tables having been loaded. Reader queries for refresh, restore and list
 * selection run through background tasks with a display handler.
 */
namespace ToolControlDevice.Hardware.Portal.Diagnostics
{
    using Common;
    using Impinj.OctaneSdk;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using ToolControlDatabase;
    using ToolControlDatabase.Update;
    using ToolControlDevice.Hardware.Interfaces;
    using ToolControlDevice.Hardware.RfidReaders;
    using ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader;
    using ToolControlGUI;
    using ToolControlGUI.Shared;
    using ToolControlGUI.Shared.SelectorButtons;
    using ToolControlGUI.Shared.SelectorLists;
    using ToolControlOperations.EventLog;
    using ToolControlOperations.EventLog.DbChange;
    using ToolControlSystem.Enums;
    using ToolControlSystem.Interfaces;

    /// <summary>
    /// Each public property setter raises change notification under its own name so bound screen
    /// fields update. The antenna-editing methods are protected virtual, so a derived view model
    /// can replace how values reach the reader.
    /// </summary>
    public class ImpinjRfidDiagnosticsVM : NotifyPropertyChangedBase
    {
        // References to the Global device info object, the tag reader interface and the Impinj Reader objects
        protected readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Used for manual reads and for getting and setting the whole configuration string. It may
        /// be null; the constructor then reports missing hardware, and a read writes that message
        /// instead.
        /// </summary>
        protected readonly ITagReader mTagReader;
        /// <summary>
        /// May be null; both andon commands are enabled only when a controller was supplied.
        /// </summary>
        protected readonly IPortalAndonController mAndonController;
        /// <summary>
        /// Set only when the tag reader is an ImpinjTagReader, otherwise null. All per-antenna
        /// queries and applies go through this object.
        /// </summary>
        private readonly ImpinjReader mImpinjReader;

        /// <summary>
        /// Duration handed to ReadTags for a manual read; the constructor sets it to 2000.
        /// </summary>
        private int mReadTimeMilliSecs;
        /// <summary>
        /// Accumulated read output and status messages. Most writers append, so the text grows
        /// until it is cleared.
        /// </summary>
        private string mTagResults;
        /// <summary>
        /// True after any live antenna edit, until save, cancel or restore clears it.
        /// </summary>
        private bool mAntennaSettingsIsChanged;

        /// <summary>
        /// Tx power table from the reader's feature set. Entries are found by exact Dbm match and
        /// read by list position Index - 1, which relies on 1-based indexes stored in order.
        /// </summary>
        protected List<TxPowerTableEntry> mTxPowers;
        /// <summary>
        /// Rx sensitivity table, looked up and indexed by the same rule as mTxPowers.
        /// </summary>
        protected List<RxSensitivityTableEntry> mRxSensitivities;
        /// <summary>
        /// Highest Tx table index; stepping up stops here. Refreshed with the tables.
        /// </summary>
        protected int mMaxTxIndex;
        /// <summary>
        /// Highest Rx table index; the Rx step toward higher indexes stops here.
        /// </summary>
        protected int mMaxRxIndex;

        /// <summary>
        /// Holds -1 until the first manual read, then the duration used by the latest read, which
        /// is printed in that read's header.
        /// </summary>
        private int mLastReadTimeMilliSecs = -1;

        #region Construction and Dispose

        /// <summary>
        /// The reader reference is resolved before the connection check, and a settings refresh
        /// starts only for an Impinj reader. Each command pairs the device's error handler factory
        /// with its own condition location and runs fire-and-forget.
        /// </summary>
        public ImpinjRfidDiagnosticsVM(
            IDeviceInfo info,
            ToolControlDevice.Hardware.Interfaces.ITagReader tagReaderInterface,
            IPortalAndonController andonInterface)
        {
            // Set through the property so the bound field is notified of the default.
            ReadTimeMilliSecs = 2000;

            mDeviceInfo = info;
            mTagReader = tagReaderInterface;
            mAndonController = andonInterface;

            // A pattern cast: any other reader type, or a null reader, leaves impinjTagReader
            // null.
            ImpinjTagReader impinjTagReader = tagReaderInterface as ImpinjTagReader;

            if (impinjTagReader != null)
            {
                mImpinjReader = impinjTagReader.GetReader();
                // Starts a background load, so the constructor finishes before the tables and
                // antenna list are filled.
                RefreshAntennaSettings();
            }
            else
            {
                mImpinjReader = null;
            }

            if (mTagReader == null)
            {
                // TagResults starts null, and string concatenation treats null as empty, so this
                // becomes the first line.
                TagResults += "Reader hardware not available\n";
            }

            // Checked only when an Impinj reader exists; any other reader type gets no connection
            // message.
            if ((mImpinjReader != null) && (!mImpinjReader.IsConnected))
            {
                TagResults += "Reader is not connected";
            }

            // Andon Lights
            this.ToggleGreenAndonCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_ToggleGreenAndonCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.mAndonController != null,
                ExecuteDelegate = x => this.ToggleGreenAndonCommandExecute()
            };

            // Enabled under the same condition as the green command: only when an andon controller
            // exists.
            this.ToggleRedAndonCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_ToggleRedAndonCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.mAndonController != null,
                ExecuteDelegate = x => this.ToggleRedAndonCommandExecute()
            };

            // RFID Antenna Settings
            this.SaveAntennaSettingsCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_SaveAntennaSettingsCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.SaveAntennaSettingsCommandCanExecute(),
                ExecuteDelegate = x => this.SaveAntennaSettingsCommandExecute()
            };

            // Save and Cancel are enabled only while edits are unsaved. The flag's setter
            // refreshes CanExecute, so the buttons follow it.
            this.CancelAntennaSettingsCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_CancelAntennaSettingsCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.CancelAntennaSettingsCommandCanExecute(),
                ExecuteDelegate = x => this.CancelAntennaSettingsCommandExecute()
            };

            // Needs only a tag reader, not a pending change, so defaults can be restored at any
            // time.
            this.RestoreDefaultAntennaSettingsCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_RestoreDefaultAntennaSettingsCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.RestoreDefaultAntennaSettingsCommandCanExecute(),
                ExecuteDelegate = x => this.RestoreDefaultAntennaSettingsCommandExecute()
            };

            // The step commands are always enabled. Limits are enforced inside
            // TryGetNewTargetTxDbm and TryGetNewTargetRxDbm, which return false at a table end.
            this.IncreaseTxPowerCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_IncreaseTxPowerCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.IncreaseTxPowerCommandCanExecute(x),
                ExecuteDelegate = x => this.IncreaseTxPowerCommandExecute(x)
            };

            this.DecreaseTxPowerCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_DecreaseTxPowerCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.DecreaseTxPowerCommandCanExecute(x),
                ExecuteDelegate = x => this.DecreaseTxPowerCommandExecute(x)
            };

            this.MaxTxPowerCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_MaxTxPowerCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.MaxTxPowerCommandCanExecute(x),
                ExecuteDelegate = x => this.MaxTxPowerCommandExecute(x)
            };

            // Always enabled; the handler ignores parameters that are not antenna display objects.
            this.SelectTxPowerCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_SelectTxPowerCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.SelectTxPowerCommandExecute(x)
            };

            this.IncreaseRxSensitivityCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_IncreaseRxSensitivityCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.IncreaseRxSensitivityCommandCanExecute(x),
                ExecuteDelegate = x => this.IncreaseRxSensitivityCommandExecute(x)
            };

            this.DecreaseRxSensitivityCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_DecreaseRxSensitivityCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.DecreaseRxSensitivityCommandCanExecute(x),
                ExecuteDelegate = x => this.DecreaseRxSensitivityCommandExecute(x)
            };

            this.MaxRxSensitivityCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_MaximumRxSensitivityCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.MaxRxSensitivityCommandCanExecute(x),
                ExecuteDelegate = x => this.MaxRxSensitivityCommandExecute(x)
            };

            this.SelectRxSensitivityCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_SelectRxSensitivityCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.SelectRxSensitivityCommandExecute(x)
            };

            // Always enabled; the handler itself deals with a missing reader.
            this.ReadTagsCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_ReadTagsCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => this.ReadTagsCommandCanExecute(),
                ExecuteDelegate = x => this.ReadTagsCommandExecute()
            };

            // Clears to an empty string, so later appends start fresh.
            this.ClearTagResultsCommand = new AdvancedCommand(
                        this.mDeviceInfo.ErrorHandlerFactory,
                        ConditionLocations.ImpinjRFIDDiagnosticsVM_ClearTagResultsCommand,
                        handlerType: HandlerType.FireAndForget)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.TagResults = string.Empty
            };
        }

        /// <summary>
        /// Releases nothing; the device info, reader and controller references passed in are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region Manual Tag Read option

        public ICommand ReadTagsCommand { get; }
        public ICommand ClearTagResultsCommand { get; }

        /// <summary>
        /// Calls ReadTags for the set duration, then appends a header with that duration and a
        /// timestamp, followed by the read set's short listing. Earlier results stay above it.
        /// </summary>
        private void ReadTagsCommandExecute()
        {
            // Captured before the read so the header shows the value actually passed to ReadTags.
            mLastReadTimeMilliSecs = this.ReadTimeMilliSecs;

            if (mTagReader != null)
            {
                RfidReadSet readSet = mTagReader.ReadTags(this.ReadTimeMilliSecs);
                // The timestamp uses the fixed pattern MM/dd/yyyy hh:mm:ss under the invariant
                // culture, so its layout does not vary with the machine's locale.
                this.TagResults += string.Format("{0} msec @ {1}\n{2}", mLastReadTimeMilliSecs, DateTime.Now.ToString(@"MM/dd/yyyy hh:mm:ss", CultureInfo.InvariantCulture), readSet.LogInfoShortDisplay());
            }
            else
            {
                Log.Write("Tag reader interface not available");
                // Replaces rather than appends, so earlier results are discarded.
                TagResults = "Reader hardware not available";
            }
        }
        public int ReadTimeMilliSecs
        {
            get
            { return mReadTimeMilliSecs; }
            set
            {
                mReadTimeMilliSecs = value;
                OnPropertyChanged("ReadTimeMilliSecs");
            }
        }

        public string TagResults
        {
            get
            { return mTagResults; }
            set
            {
                mTagResults = value;
                OnPropertyChanged("TagResults");
            }
        }

        private bool ReadTagsCommandCanExecute()
        {
            return true;
        }

        #endregion

        #region Antenna Settings

        /// <summary>
        /// Unsaved-edit flag that controls whether Save and Cancel are enabled.
        /// </summary>
        public bool AntennaSettingsIsChanged
        {
            get
            {
                return mAntennaSettingsIsChanged;
            }
            set
            {
                mAntennaSettingsIsChanged = value;
                OnPropertyChanged("AntennaSettingsIsChanged");
                // Re-evaluates every command's CanExecute so Save and Cancel enable or disable as
                // soon as the flag changes.
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        public ICommand SaveAntennaSettingsCommand { get; set; }
        public ICommand CancelAntennaSettingsCommand { get; set; }
        public ICommand RestoreDefaultAntennaSettingsCommand { get; set; }

        public ICommand IncreaseTxPowerCommand { get; }
        public ICommand DecreaseTxPowerCommand { get; }
        public ICommand MaxTxPowerCommand { get; }
        public ICommand SelectTxPowerCommand { get; }

        public ICommand IncreaseRxSensitivityCommand { get; }
        public ICommand DecreaseRxSensitivityCommand { get; }

        public ICommand MaxRxSensitivityCommand { get; }
        public ICommand SelectRxSensitivityCommand { get; }

        private bool SaveAntennaSettingsCommandCanExecute()
        {
            return this.AntennaSettingsIsChanged;
        }

        /// <summary>
        /// Reads the reader's full current configuration, so every live edit since the last save is
        /// persisted, not just the last port touched.
        /// </summary>
        private void SaveAntennaSettingsCommandExecute()
        {
            string newSettings = this.mTagReader.GetConfigurationString();

            SaveConfigSettings(newSettings);

            // Cleared only after the save completes, which disables Save and Cancel again.
            this.AntennaSettingsIsChanged = false;
        }

        /// <summary>
        /// Writes the string to the database first, then logs one event per port whose values
        /// differ from the stored configuration, and only at the end replaces the in-memory
        /// RfidReaderConfig. That assignment must stay last, because the comparison reads the old
        /// value from the same property.
        /// </summary>
        private void SaveConfigSettings(string newSettings)
        {
            ImpinjReaderSettings oldSettings;

            // The connection is opened for this one parameter update and disposed when the using
            // block ends.
            using (DbConnection con = DalFactory.GetDbConnection(this.mDeviceInfo.DbConnectionString))
            {
                con.Open();
                DeviceParametersDb updater = new DeviceParametersDb(con);

                Log.Write("Saving RfidReaderConfig of " + newSettings + " to database");
                updater.UpdateSingleParameter(ParameterNamesDevice.RfidReaderConfig, newSettings);
            }

            // get new parsed antenna settings
            ImpinjReaderSettings newAntennaSettings = ImpinjReaderSettingsSerializer.DeserializeFromString(newSettings);

            // get old parsed antenna settings
            oldSettings = null;

            // With no stored configuration, oldSettings stays null, so every port is logged as
            // changed with an empty old value.
            if (mDeviceInfo.DeviceParameters.RfidReaderConfig != null)
            {
                oldSettings = ImpinjReaderSettingsSerializer.DeserializeFromString(mDeviceInfo.DeviceParameters.RfidReaderConfig);
            }

            // compare settings for event logging
            foreach (ImpinjAntennaSettings newPortConfig in newAntennaSettings.AntennaSettings)
            {
                ImpinjAntennaSettings oldPortConfig;

                // Ports are matched by port number. A port that exists only in the old settings is
                // never visited and produces no event.
                oldPortConfig = oldSettings?.AntennaSettings.FirstOrDefault(oc => oc.Port == newPortConfig.Port);

                // Example: on port 2, a changed Rx yields "P2:" plus the Rx change text, and a
                // changed Tx also appends its own text after it.
                string changes = $"P{newPortConfig.Port}:";
                bool isChanged = false;

                if (oldPortConfig == null || newPortConfig.RxDbm != oldPortConfig.RxDbm)
                {
                    isChanged = true;
                    // The null-conditional gives null as the old value when the port had no
                    // previous entry.
                    changes += " " + EventLog.FormatDataFieldForChangeWithLabel("Rx", oldPortConfig?.RxDbm.ToString(), newPortConfig.RxDbm.ToString());
                }

                if (oldPortConfig == null || newPortConfig.TxDbm != oldPortConfig.TxDbm)
                {
                    isChanged = true;
                    changes += " " + EventLog.FormatDataFieldForChangeWithLabel("Tx", oldPortConfig?.TxDbm.ToString(), newPortConfig.TxDbm.ToString());
                }

                // An event is written only for ports with at least one difference.
                if (isChanged)
                {
                    this.mDeviceInfo.SaveEventLogToDatabase(ParameterLogBuilder.RFIDReaderSettingsChanged(this.mDeviceInfo.EventInfo, changes));
                }
            }

            // save to local device and refresh display
            this.mDeviceInfo.DeviceParameters.RfidReaderConfig = newSettings;
        }

        private bool CancelAntennaSettingsCommandCanExecute()
        {
            return this.AntennaSettingsIsChanged;
        }

        /// <summary>
        /// Reapplies the last saved configuration string to the reader, undoing all live edits,
        /// then reloads the tables and antenna list from the reader.
        /// </summary>
        private void CancelAntennaSettingsCommandExecute()
        {
            this.mTagReader.SetConfiguration(this.mDeviceInfo.DeviceParameters.RfidReaderConfig);
            this.AntennaSettingsIsChanged = false;

            this.RefreshAntennaSettings();
        }

        private bool RestoreDefaultAntennaSettingsCommandCanExecute()
        {
            return this.mTagReader != null;
        }

        private void RestoreDefaultAntennaSettingsCommandExecute()
        {
            // Nothing changes until the operator confirms; the answer arrives in
            // OnRestoreDefaultAntennaSettingsAreYouSureResponse.
            new DialogOverlayVM("Restore Factory Default Settings: RFID Antenna.\nContinue?", this.mDeviceInfo, OnRestoreDefaultAntennaSettingsAreYouSureResponse, dialogOverlayId: 10).Launch();
        }

        private void OnRestoreDefaultAntennaSettingsAreYouSureResponse(bool isContinue)
        {
            if (isContinue)
            {
                // Passes null to SetConfiguration, reads back the resulting configuration string
                // and sends it through SaveConfigSettings. It is therefore stored and logged like
                // a manual save, and then the flag is cleared and the display reloaded.
                ThreadHelper.BackgroundTaskWithDisplayHandler(
                    ConditionLocations.ImpinjRFIDDiagnosticsVM_RestoreDefaultAntennaSettingsCommandExecute,
                    this.mDeviceInfo,
                    backgroundWork: () =>
                    {
                        this.mTagReader.SetConfiguration(null);
                        string newSettings = this.mTagReader.GetConfigurationString();

                        this.SaveConfigSettings(newSettings);

                        this.AntennaSettingsIsChanged = false;

                        this.RefreshAntennaSettings();
                    });
            }
        }

        private bool IncreaseTxPowerCommandCanExecute(object item) => true;

        /// <summary>
        /// The command parameter is the bound antenna row; anything else is ignored.
        /// </summary>
        private void IncreaseTxPowerCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
                this.AlterAntennaTx(antenna, true);
        }

        /// <summary>
        /// Steps the port's power one table entry. An increase is skipped while the port's
        /// MaxTxPower flag is set; a decrease is always tried. On success the whole queried
        /// settings object is applied to the reader, then the row and the unsaved flag are updated.
        /// At a table end nothing is applied.
        /// </summary>
        protected virtual void AlterAntennaTx(RfidAntennaConfigSettingsDisplay antenna, bool isIncrease)
        {
            Settings settings = this.mImpinjReader.QuerySettings();
            AntennaConfig antennaConfig = settings.Antennas.GetAntenna((ushort)antenna.PortNumber);

            if (!isIncrease || !antennaConfig.MaxTxPower)
            {
                if (this.TryGetNewTargetTxDbm(antennaConfig.TxPowerInDbm, isIncrease, out double newTxPowerInDbm))
                {
                    antennaConfig.TxPowerInDbm = newTxPowerInDbm;
                    this.mImpinjReader.ApplySettings(settings);
                    antenna.TxPowerDbm = newTxPowerInDbm;
                    this.AntennaSettingsIsChanged = true;
                }
            }
        }

        /// <summary>
        /// Finds the current entry by exact Dbm equality, so a value missing from mTxPowers makes
        /// First throw. Example: an entry with Index 10 sits at position 9; increase reads position
        /// 10 (Index 11) and decrease reads position 8 (Index 9). At Index 1 or mMaxTxIndex the
        /// blocked direction returns false and echoes the current value.
        /// </summary>
        protected bool TryGetNewTargetTxDbm(double currentTxPowerInDbm, bool isIncrease, out double newTxPowerInDbm)
        {
            ushort currentTxIndex = mTxPowers.First(tp => tp.Dbm == currentTxPowerInDbm).Index;

            if (isIncrease && currentTxIndex < this.mMaxTxIndex)
            {
                // get the next power up setting
                newTxPowerInDbm = mTxPowers[currentTxIndex + 1 - 1].Dbm;
                return true;
            }

            if (!isIncrease && currentTxIndex > 1)
            {
                // get the next power down setting
                newTxPowerInDbm = mTxPowers[currentTxIndex - 1 - 1].Dbm;
                return true;
            }

            // otherwise we can't increase anymore, but leave the value unchanged anyway
            newTxPowerInDbm = currentTxPowerInDbm;
            return false;

        }

        private bool DecreaseTxPowerCommandCanExecute(object item) => true;

        /// <summary>
        /// Same path as increase with the direction reversed; a decrease is not blocked by the
        /// MaxTxPower flag.
        /// </summary>
        private void DecreaseTxPowerCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
                this.AlterAntennaTx(antenna, false);
        }

        private bool MaxTxPowerCommandCanExecute(object item) => true;

        /// <summary>
        /// Sets the port's MaxTxPower flag and applies it. The row then shows TxPowerInDbm from the
        /// same local settings object, which is not queried again. The flag also blocks later
        /// increases in AlterAntennaTx.
        /// </summary>
        protected virtual void MaxTxPowerCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antennaDisplay)
            {
                Settings settings = this.mImpinjReader.QuerySettings();
                AntennaConfig antennaConfig = settings.Antennas.GetAntenna((ushort)antennaDisplay.PortNumber);

                antennaConfig.MaxTxPower = true;
                this.mImpinjReader.ApplySettings(settings);
                antennaDisplay.TxPowerDbm = antennaConfig.TxPowerInDbm;
                this.AntennaSettingsIsChanged = true;
            }
        }

        /// <summary>
        /// Options list the Tx table highest first. Every option id is -1, so the choice is
        /// recovered only from its display text, which is parsed back into a number.
        /// </summary>
        private void SelectTxPowerCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
            {
                List<SelectableScreenObject> selectionOptions = this.mTxPowers
                    .OrderByDescending(txp => txp.Dbm) // order by desc so max options at top
                    .Select(txp => new SelectableScreenObject(-1, txp.Dbm.ToString(), false))
                    .ToList();

                new MultiItemSelectVM(this.mDeviceInfo, $"Select Tx power for antenna port {antenna.PortNumber}", selectionOptions,
                    x => this.OnSelectTxPowerResult(antenna, x)).Launch();
            }
        }

        /// <summary>
        /// Only the first selected item counts; a null or empty selection changes nothing. The text
        /// is parsed with current-culture double.Parse, matching the current-culture ToString that
        /// built it.
        /// </summary>
        private void OnSelectTxPowerResult(RfidAntennaConfigSettingsDisplay antennaDisplay, List<IScreenObject> selectedItem)
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(
                ConditionLocations.ImpinjRFIDDiagnosticsVM_OnSelectTxPowerResult,
                this.mDeviceInfo,
                backgroundWork: () =>
                {
                    IScreenObject selected = selectedItem?.FirstOrDefault();

                    if (selected != null)
                    {
                        double resultDbm = double.Parse(selected.DisplayName);

                        this.SetTxPower(antennaDisplay, resultDbm);
                    }
                });
        }

        /// <summary>
        /// Writes the chosen value straight to the port without stepping limits. It is skipped when
        /// GetAntenna returns null for the port number.
        /// </summary>
        protected virtual void SetTxPower(RfidAntennaConfigSettingsDisplay antennaDisplay, double resultDbm)
        {
            Settings settings = this.mImpinjReader.QuerySettings();
            AntennaConfig antennaConfig = settings.Antennas.GetAntenna((ushort)antennaDisplay.PortNumber);

            if (antennaConfig != null)
            {
                antennaConfig.TxPowerInDbm = resultDbm;
                this.mImpinjReader.ApplySettings(settings);
                antennaDisplay.TxPowerDbm = resultDbm;
                this.AntennaSettingsIsChanged = true;
            }
        }

        private bool IncreaseRxSensitivityCommandCanExecute(object item) => true;

        /// <summary>
        /// Forwards the bound antenna row; TryGetNewTargetRxDbm decides which table direction an
        /// increase means.
        /// </summary>
        private void IncreaseRxSensitivityCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
                this.AlterAntennaRx(antenna, true);
        }

        /// <summary>
        /// Mirrors AlterAntennaTx. An increase is skipped while the port's MaxRxSensitivity flag is
        /// set; a decrease is always tried.
        /// </summary>
        protected virtual void AlterAntennaRx(RfidAntennaConfigSettingsDisplay antenna, bool isIncrease)
        {
            Settings settings = this.mImpinjReader.QuerySettings();
            AntennaConfig antennaConfig = settings.Antennas.GetAntenna((ushort)antenna.PortNumber);

            if (!isIncrease || !antennaConfig.MaxRxSensitivity)
            {
                if (this.TryGetNewTargetRxDbm(antennaConfig.RxSensitivityInDbm, isIncrease, out double newRxInDbm))
                {
                    antennaConfig.RxSensitivityInDbm = newRxInDbm;
                    this.mImpinjReader.ApplySettings(settings);
                    antenna.RxSensitivityDbm = newRxInDbm;
                    this.AntennaSettingsIsChanged = true;
                }
            }
        }

        /// <summary>
        /// Uses the same exact-match lookup and Index - 1 positions as the Tx version, with
        /// directions swapped. Example: an entry with Index 5 sits at position 4; increase reads
        /// position 3 (Index 4) and decrease reads position 5 (Index 6). The blocked end returns
        /// false.
        /// </summary>
        protected bool TryGetNewTargetRxDbm(double currentRxSensitivityInDbm, bool isIncrease,
            out double newRxSensitivityInDbm)
        {
            ushort currentRxIndex = this.mRxSensitivities.First(rs => rs.Dbm == currentRxSensitivityInDbm).Index;

            if (!isIncrease && currentRxIndex < this.mMaxRxIndex)
            {
                // Rx Sensitivity in DBM works in reverse exponential fashion.  So -90dbm is much higher than -20dbm. So this is a little confusing but 
                // when we are "Increasing" because there is poor signal we wanna increase the power by using a more negative number since it
                // represents the inverse of the database power stored.

                newRxSensitivityInDbm = this.mRxSensitivities[currentRxIndex + 1 - 1].Dbm;
                return true;
            }

            if (isIncrease && currentRxIndex > 1)
            {
                //  this is where we decrease the power by moving it towards 0 which refers to intensity.

                newRxSensitivityInDbm = this.mRxSensitivities[currentRxIndex - 1 - 1].Dbm;
                return true;
            }

            newRxSensitivityInDbm = currentRxSensitivityInDbm;
            return false;
        }

        private bool DecreaseRxSensitivityCommandCanExecute(object item) => true;

        /// <summary>
        /// Forwards the bound antenna row; decrease moves toward higher table indexes for Rx.
        /// </summary>
        private void DecreaseRxSensitivityCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
                this.AlterAntennaRx(antenna, false);
        }

        private bool MaxRxSensitivityCommandCanExecute(object item) => true;

        /// <summary>
        /// Sets the port's MaxRxSensitivity flag and applies it. The row then shows
        /// RxSensitivityInDbm from the same local settings object, not a fresh query.
        /// </summary>
        protected virtual void MaxRxSensitivityCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antennaDisplay)
            {
                Settings settings = this.mImpinjReader.QuerySettings();
                AntennaConfig antennaConfig = settings.Antennas.GetAntenna((ushort)antennaDisplay.PortNumber);

                antennaConfig.MaxRxSensitivity = true;
                this.mImpinjReader.ApplySettings(settings);
                antennaDisplay.RxSensitivityDbm = antennaConfig.RxSensitivityInDbm;
                this.AntennaSettingsIsChanged = true;
            }
        }

        /// <summary>
        /// Unlike the Tx list, these options keep the table's own order rather than being sorted.
        /// </summary>
        private void SelectRxSensitivityCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
            {
                List<SelectableScreenObject> selectionOptions = this.mRxSensitivities
                    .Select(rxs => new SelectableScreenObject(-1, rxs.Dbm.ToString(), false))
                    .ToList();

                new MultiItemSelectVM(this.mDeviceInfo, $"Select Rx sensitivity for antenna port {antenna.PortNumber}", selectionOptions,
                    x => this.OnSelectRxSensitivityResult(antenna, x)).Launch();
            }
        }

        /// <summary>
        /// Same selection handling as the Tx result: first item only, current-culture parse, and no
        /// change on an empty selection.
        /// </summary>
        private void OnSelectRxSensitivityResult(RfidAntennaConfigSettingsDisplay antennaDisplay, List<IScreenObject> selectedItem)
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(
                ConditionLocations.ImpinjRFIDDiagnosticsVM_OnSelectRxSensitivityResult,
                this.mDeviceInfo,
                backgroundWork: () =>
                {
                    IScreenObject selected = selectedItem?.FirstOrDefault();
                    if (selected != null)
                    {
                        double resultDbm = double.Parse(selected.DisplayName);

                        this.SetRxSensitivity(antennaDisplay, resultDbm);
                    }
                });
        }

        /// <summary>
        /// Applies the chosen sensitivity directly. It is skipped when the port has no antenna
        /// config.
        /// </summary>
        protected virtual void SetRxSensitivity(RfidAntennaConfigSettingsDisplay antennaDisplay, double resultDbm)
        {
            Settings settings = this.mImpinjReader.QuerySettings();
            AntennaConfig antennaConfig = settings.Antennas.GetAntenna((ushort)antennaDisplay.PortNumber);

            if (antennaConfig != null)
            {
                antennaConfig.RxSensitivityInDbm = resultDbm;
                this.mImpinjReader.ApplySettings(settings);
                antennaDisplay.RxSensitivityDbm = resultDbm;
                this.AntennaSettingsIsChanged = true;
            }
        }

        /// <summary>
        /// Holds only enabled antennas and is replaced as a whole list on each refresh. The setter
        /// raises no notification, so RefreshAntennaSettings raises it.
        /// </summary>
        public List<RfidAntennaConfigSettingsDisplay> AntennaSettings { get; protected set; }

        /// <summary>
        /// Runs in the background. It reloads the feature tables and their maximum indexes, then
        /// rebuilds the row list from the reader's current settings.
        /// </summary>
        protected virtual void RefreshAntennaSettings()
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(
                ConditionLocations.ImpinjRFIDDiagnosticsVM_RefreshAntennaSettings,
                this.mDeviceInfo,
                backgroundWork: () =>
                {
                    // The tables are filled only here, so the step and select commands depend on a
                    // refresh having completed.
                    FeatureSet featureSet = this.mImpinjReader.QueryFeatureSet();
                    this.mTxPowers = featureSet.TxPowers;
                    this.mRxSensitivities = featureSet.RxSensitivities;
                    // Max throws on an empty table, which would stop the refresh before any rows
                    // are built.
                    this.mMaxTxIndex = this.mTxPowers.Max(tp => tp.Index);
                    this.mMaxRxIndex = this.mRxSensitivities.Max(rs => rs.Index);

                    Settings settings = this.mImpinjReader.QuerySettings();
                    List<RfidAntennaConfigSettingsDisplay> options = new List<RfidAntennaConfigSettingsDisplay>();

                    foreach (AntennaConfig antennaConfig in settings.Antennas)
                    {
                        // Disabled ports get no row, so they cannot be edited on this screen.
                        if (antennaConfig.IsEnabled)
                            options.Add(new RfidAntennaConfigSettingsDisplay(antennaConfig.PortNumber, antennaConfig.TxPowerInDbm, antennaConfig.RxSensitivityInDbm));
                    }

                    this.AntennaSettings = options;
                    // Raised explicitly because the property's setter does not notify.
                    this.OnPropertyChanged("AntennaSettings");
                });
        }

        #endregion

        #region Andon Lights
        public ICommand ToggleGreenAndonCommand { get; }
        public ICommand ToggleRedAndonCommand { get; }

        /// <summary>
        /// Local state that starts false and is never read back from the hardware. It changes only
        /// through the toggle commands.
        /// </summary>
        public bool AndonGreenIsOn
        {
            get
            {
                return mAndonGreenIsOn;
            }
            private set
            {
                mAndonGreenIsOn = value;
                OnPropertyChanged("AndonGreenIsOn");
            }
        }

        public bool AndonRedIsOn
        {
            get
            {
                return mAndonRedIsOn;
            }
            private set
            {
                mAndonRedIsOn = value;
                OnPropertyChanged("AndonRedIsOn");
            }
        }

        private bool mAndonGreenIsOn = false;
        private bool mAndonRedIsOn = false;

        /// <summary>
        /// Flips the green flag and sends both flags, so the red light keeps its current state.
        /// </summary>
        private void ToggleGreenAndonCommandExecute()
        {
            if (mAndonController != null)
            {
                AndonGreenIsOn = !AndonGreenIsOn;
                mAndonController.SetAndonLightState(AndonGreenIsOn, AndonRedIsOn);
            }
            else
            {
                Log.Write("Andon hardware interface not available");
                // Appended to the results text so the operator sees the missing controller on
                // screen.
                TagResults += "Andon hardware interface not available\n";
            }
        }

        /// <summary>
        /// Flips the red flag and sends both flags, so the green light keeps its current state.
        /// </summary>
        private void ToggleRedAndonCommandExecute()
        {
            if (mAndonController != null)
            {
                AndonRedIsOn = !AndonRedIsOn;
                mAndonController.SetAndonLightState(AndonGreenIsOn, AndonRedIsOn);
            }
            else
            {
                Log.Write("Andon hardware interface not available");
                TagResults += "Andon hardware interface not available\n";
            }
        }
        #endregion
    }
}
