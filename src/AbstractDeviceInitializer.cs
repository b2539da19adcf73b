/*
 * Builds the InitializeResults for a device program at startup or on reinitialize. It takes a
 * per-program named mutex, sets up file locations and the log on a first start, and loads config
 * overrides. It then runs CustomInit, which by default opens the local SQLite database, updates it
 * and loads device parameters and config. Whatever is still missing is filled with defaults, the
 * GUI culture is set, and the hardware type is taken from the serial number when one is known.
 * Failures in the guarded steps are stored in InitializationError instead of being thrown, and an
 * error recorded before CustomInit skips the database step entirely.
 */
using Common;
using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Threading;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice {

    /// <summary>
    /// Derived initializers call Initialize and may override CustomInit to replace the database
    /// step that runs between log setup and the default filling.
    /// </summary>
    public abstract class AbstractDeviceInitializer {
        //---------------------------------------------------------------------------------------------------------------
        protected virtual void CustomInit(InitializeResults inProcessResults) {
            // An override that does not call this leaves Parameters and Config null, so Initialize
            // later falls back to the defaults for both.
            InitWithDatabase(inProcessResults);
        }

        //---------------------------------------------------------------------------------------------------------------
        protected InitializeResults Initialize(DeviceHardwareTypes expectedDeviceHardwareType, bool isReinit, Mutex mutex = null) {
            // GuiType is set before anything can fail, so even the early return for an already
            // running program carries it.
            InitializeResults inProcessResults = new InitializeResults {
                GuiType = expectedDeviceHardwareType.GetGuiTypeFromDeviceHardwareType()
            };

            //allow files to be determined via a relative path
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            //------------------------------------------------------------
            // Mutex
            //------------------------------------------------------------

            string myFileName = Path.GetFileName(Assembly.GetEntryAssembly().Location);

            // A mutex passed in by the caller is reused as is; otherwise a new one is named after
            // the entry assembly's file name, so each program executable gets its own lock.
            inProcessResults.ProgramMutex = mutex ?? AcquireMutex(myFileName);
            // A null mutex means another instance already created the name or creation threw. The
            // result gets default parameters and config plus an AlreadyRunning error, while
            // logging, database and override defaults are all skipped, so ConfigOverrides stays
            // null on this path.
            if (inProcessResults.ProgramMutex is null) {
                inProcessResults.Parameters = GetDefaultDeviceParameters();
                inProcessResults.Config = GetDefaultDeviceConfig();
                inProcessResults.InitializationError = new ToolControlException(
                    new ConditionInfo(ConditionCodes.AlreadyRunning, ConditionLocations.BackupAlreadyRunning));
                return inProcessResults;
            }

            //------------------------------------------------------------
            // Logging
            //------------------------------------------------------------

            if (isReinit) {
                // On reinitialize, file locator configuration and log setup are not repeated; only
                // a marker line is written.
                Log.Write("--- Reinitialize requested ---");
            } else {
                try {
                    // A ToolControlException is stored unchanged, while any other exception is
                    // wrapped as InternalError; either way the log setup below is still attempted.
                    FileTypesLocator.ConfigForDevice();
                } catch (ToolControlException ex) {
                    inProcessResults.InitializationError = ex;
                } catch (Exception ex) {
                    inProcessResults.InitializationError = new ToolControlException(
                        new ConditionInfo(ConditionCodes.InternalError, ConditionLocations.EnvironmentInitFailed, ex.Message));
                }

                // An error caught here replaces one stored by the locator step above, so only the
                // later error survives in InitializationError.
                try {
                    InitializeLog();
                } catch (UnauthorizedAccessException ex) {
                    inProcessResults.InitializationError = new ToolControlException(
                        new ConditionInfo(ConditionCodes.AccessFilesystemFailed,
                            ConditionLocations.LogInit, ex.Message));
                    Log.Write(ex);
                } catch (Exception ex) {
                    inProcessResults.InitializationError = new ToolControlException(
                        new ConditionInfo(ConditionCodes.InternalError,
                            ConditionLocations.LogInit, ex.Message));
                    Log.Write(ex);
                }
            }

            if (FileTypesLocator.ProgramDataFolderOverride is { }) {
                Log.Write("Program data folder override is " + FileTypesLocator.ProgramDataFolderOverride);
            } else {
                Log.Write("Using standard program data folder path");
            }

            //------------------------------------------------------------
            // Device Info
            //------------------------------------------------------------

            inProcessResults.ConfigOverrides = DeviceConfigOverrideFileSettings.GetFromFile();

            // Any error recorded so far skips CustomInit, which leaves Parameters and Config null
            // for the default filling below.
            if (inProcessResults.InitializationError is null) {
                CustomInit(inProcessResults);
            }

            //------------------------------------------------------------
            // Log Backup
            //------------------------------------------------------------

            try {
                // Parameters can still be null here, so a null serial number may be passed; a
                // failed backup is only logged and does not touch InitializationError.
                WindowsEventLogExport.BackupAllWindowsEventLogs(inProcessResults?.Parameters?.SerialNumber);
            } catch (Exception ex) {
                Log.Write(Log.Type.Error, $"Failed to backup windows event logs\n{ex}");
            }

            //------------------------------------------------------------
            // App Defaults
            //------------------------------------------------------------

            if (inProcessResults.Parameters is null) {
                Log.Write(Log.Type.Warning, $"using DEFAULT device parameters");
                inProcessResults.Parameters = GetDefaultDeviceParameters();
            }

            if (inProcessResults.Config is null) {
                Log.Write(Log.Type.Warning, $"using DEFAULT device config");
                inProcessResults.Config = GetDefaultDeviceConfig();
            }

            //there is no config entry for this
            if (inProcessResults.ConfigOverrides is null) {
                Log.Write(Log.Type.Warning, "using DEFAULT config overrides");
                inProcessResults.ConfigOverrides = new();
            }

            // Config is guaranteed non-null at this point by the filling above.
            ThreadHelper.SetGuiCulture(inProcessResults.Config.Language, false);

            //---------------------------------------
            //Expected Type
            //---------------------------------------
            //With a populated hw type, we can return it during device init
            //  showing a valid screen
            if (inProcessResults.Parameters.SerialNumber is { }) {
                // A known serial number decides the hardware type and battery config, replacing
                // whatever was loaded; with no serial number, the caller's expected type is used.
                AssignDeviceInfoFromSerialNumber(inProcessResults.Parameters.SerialNumber, inProcessResults.Parameters);
            } else {
                //no information received from device, go with expected type
                inProcessResults.Parameters.HardwareConfig = expectedDeviceHardwareType;
            }

            Log.Write(inProcessResults.LogInfo());

            //log the network status as soon as possible at init
            Log.Write("Initial network status dump: " + NetworkHelper.GetIpConfigOutput());

            Log.Write("Initial wireless status dump: " + NetworkHelper.GetWirelessConfigOutput());

            return inProcessResults;
        }

        //---------------------------------------------------------------------------------------------
        public static void AssignDeviceInfoFromSerialNumber(string serialNumber, WcfDeviceParameters parameters) {
            // Overwrites both hardware fields of the given parameters object in place.
            DeviceInfo deviceInfo = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber);
            parameters.RechargeableHardwareConfig = deviceInfo.BatteryConfig;
            parameters.HardwareConfig = deviceInfo.Type.GetDeviceHardwareType(deviceInfo.IsEmulator);
        }

        //-------------------------------------------------------------------------------------------
        private void InitializeLog() {
            // Exceptions from creating the folder or starting the log propagate to Initialize,
            // which records them as LogInit errors.
            FileTypesLocator logFolder = new(FileTypes.Log, false);

            logFolder.CreateDirectoryIfDoesNotExist();

            LogExtensions.InitializeLog(logFolder.Directory);
        }

        //-------------------------------------------------------------------------------------------
        private Mutex AcquireMutex(string mutexName) {
            try {
                Log.Write("Acquiring mutex");

                // The "Local\\" prefix limits the name to the current session, and with
                // initiallyOwned false the object only marks that this process created the name;
                // createdNew is false when another process in the session already holds it.
                Mutex retval = new(false, "Local\\" + mutexName, out bool createdNew);

                return createdNew ? retval : null;
            } catch (Exception ex) {
                Log.Write(ex);
                // A failure to create the mutex is treated the same as another instance running.
                return null;
            }
        }

        //-------------------------------------------------------------------------------------------

        private string ServiceAccessBackupFromFile() {
            // Returns the first line of the service access backup file, or null when the file is
            // missing, cannot be read or starts with an empty line.
            try {
                FileTypesLocator serviceAccessLocator = new(FileTypes.ServiceAccessBackup, false);

                using StreamReader f = new(serviceAccessLocator.FullPath);

                // ReadLine returns null for an empty file, so both an empty file and a blank first
                // line end up in the check below.
                string mutexKey = f.ReadLine();

                if (string.IsNullOrEmpty(mutexKey)) {
                    Log.Write(Log.Type.Warning, "Backup service access file is empty");
                    return null;
                }

                return mutexKey;
            } catch (Exception ex) {
                Log.Write(ex);
            }

            return null;
        }
        //-------------------------------------------------------------------------------------------
        public static WcfDeviceParameters GetDefaultDeviceParameters() {

            // These parameters are used when none could be loaded: no serial number or service
            // endpoint, unknown hardware and battery config, the device locked, and a heartbeat of
            // now.
            WcfDeviceParameters parameters = new WcfDeviceParameters() {
                SerialNumber = null,
                ServicePort = 0,
                ServiceUrl = null,
                ServiceUseHttps = false,
                FileSyncTimeStamp = null,
                HardwareConfig = DeviceHardwareTypes.Unknown,
                LockDelayCount = 5000,
                Locked = true,
                ProperShutdown = true,
                HeartbeatTime = DateTime.UtcNow,
                LoggedInEmployeeId = null,
                RechargeableHardwareConfig = BatteryControlConfig.Unknown,
                RfidDiagnosticTag = null,
                ServiceLockoutFailedAttempts = 0,
                UnlockDelayCount = 5000,
                ServiceParameters = new WcfServiceParameters()
            };

            return parameters;
        }

        //-------------------------------------------------------------------------------------------
        public static WcfConfig GetDefaultDeviceConfig() {
            // -1 is the same inventory location id that InitWithDatabase falls back to when no
            // device row matches.
            return WcfConfig.GetDefault(-1);
        }

        //-------------------------------------------------------------------------------------------
        private void InitWithDatabase(InitializeResults initResults) {
            DbConnectionStringBuilder dbConnectionString;

            bool continueInitialization = true;

            // Only a missing database file makes this fail. In that case an error is stored and no
            // connection string, parameters or config are set.
            ConditionCodes dbInitResult = DbInitSQLITE(out dbConnectionString);

            if (dbInitResult != ConditionCodes.Success) {
                continueInitialization = false;

                Log.Write(Log.Type.Error, $"Could not initialize db, aborting init: {dbInitResult}");

                initResults.InitializationError = new ToolControlException(
                    new ConditionInfo(dbInitResult, ConditionLocations.DbInitFailed));
            }

            if (continueInitialization) {
                // The connection string is published only when the database file exists.
                initResults.DbConnectionString = dbConnectionString;
            }

            if (continueInitialization) {
                try {
                    // A ToolControlException raised inside this wrapper, which is given
                    // DbInitFailed as its location, is caught below and stored.
                    SqlErrorCatcher.SqlToToolControlWrapper(() => {
                        // The schema update runs before the reading connection is opened, so the
                        // reads below see the updated tables.
                        new DbUpdater(dbConnectionString, false).DbUpdate();

                        using (DbConnection connection = DalFactory.GetDbConnection(dbConnectionString)) {
                            connection.Open();

                            //perform all of the database initializations here

                            //---------------------------------------
                            //Device Parameters
                            //---------------------------------------
                            DeviceParametersDb db = new DeviceParametersDb(connection);

                            Log.Write("Validating device parameters");
                            // Validation runs before loading, so GetDeviceParameters reads the
                            // validated row.
                            db.ValidateDeviceParameters();

                            Log.Write("Loading device parameters");
                            initResults.Parameters = db.GetDeviceParameters();

                            //---------------------------------------
                            //Device Config
                            //---------------------------------------
                            Log.Write("Loading device config");

                            // A missing serial number is looked up as "", and a missing device row
                            // or a null location both give -1. For example, a serial number with
                            // no device row leads to the applied config for location -1.
                            int inventoryLocationId1 =
                                new WcfDeviceGetter(connection, null, null)
                                    .GetByPrimaryKey(initResults.Parameters?.SerialNumber ?? "")?.InventoryLocationId ??
                                -1;

                            initResults.Config = new WcfConfigGetter(connection, null, null)
                                .GetAppliedConfigForLocationId(inventoryLocationId1);

                            //---------------------------------------
                            // End
                            //---------------------------------------
                        }
                    }, ConditionLocations.DbInitFailed);
                } catch (ToolControlException ex) {
                    continueInitialization = false;
                    // If the failure came after the parameters were loaded, Parameters stays set
                    // and only Config falls back to the default.
                    initResults.InitializationError = ex;
                }
            }
        }

        //-------------------------------------------------------------------------------------------------------------------
        private enum DbInitResults {
            Success = 0,
            SqlServerNotRunning = 1,
            CouldNotReadDbPassword = 2,
            CouldNotConnectToDb = 3,
            DbCorrupted = 4, //"corrupt" type indicates a serious problem, so don't bother repairing it
            DbNotExists = 5
        }

        //-------------------------------------------------------------------------------------------------------------------
        private ConditionCodes DbInitSQLITE(out DbConnectionStringBuilder dbConnectionString) {
            // This sets the engine on DalFactory itself, so DalFactory calls made after this one
            // use SQLite.
            DalFactory.SQLEngine = DalFactory.SQLEngineType.Sqlite;

            dbConnectionString = DalFactory.CreateSqliteFileDatabaseConnectionString("Device");

            // The file path is resolved separately so its existence can be checked before any
            // connection is opened.
            string dbFileName = new FileTypesLocator(new WcfFileTransferRequest {
                Type = FileTypes.SQLite,
                FileName = "Device"
            }, null, false).FullPath;

            if (!File.Exists(dbFileName)) {
                Log.Write(Log.Type.Error, $"Database file does not exist: {dbFileName}");
                return ConditionCodes.DbFileDoesNotExist;
            }

            try {
                Log.Write("Checking database integrity");
                using DbConnection dbConnection = DalFactory.GetDbConnection(dbConnectionString);
                dbConnection.Open();
                using DbCommand cmd = DalFactory.GetDbCommand("PRAGMA integrity_check", dbConnection);
                Log.Write((string)cmd.ExecuteScalar());
            } catch(Exception ex) {
                Log.Write(ex);
                //nothing else we can do
            }

            // Success is returned even when the integrity check threw or reported problems.
            return ConditionCodes.Success;
        }
    } //end of class
} //end of namespace
