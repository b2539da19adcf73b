/*
 * Sets up a toolbox or locker that has no serial number yet, letting the user enter a new serial
 * number or import data from a legacy device. The import runs as a chain of overlay callbacks:
 * read the legacy data from the chosen file's folder, confirm its serial number, then store it,
 * select the generic employee and copy device parameters. Lockers then import training data
 * directly, while toolboxes first initialize their hardware to read per-drawer camera calibration
 * and then import training data and drawer files. Most failures reach a recovery step that clears
 * the stored serial number and either restarts the prompt or shuts down.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Locker;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.FileManagement;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using MigrationLegacy;
using MigrationLegacy.LegacyClasses;

namespace ToolControlDevice.Hardware
{
    public class NewDeviceSetupToolboxLocker : AbstractNewDeviceSetupDb
    {
        /// <summary>
        /// Created in CreateToolboxHardware and kept in this field, so a retry re-initializes the
        /// same hardware instance and every exit path shuts that same instance down.
        /// </summary>
        private IMainHwInterface mToolboxHardware;
        /// <summary>
        /// Set together with mImportDataPath only in the toolbox branch of ImportLegacyData, and
        /// read later by FinishToolboxLegacyImport once hardware initialization has finished or
        /// been skipped.
        /// </summary>
        private LegacyData mToolboxLegacyData;
        private string mImportDataPath;

        public NewDeviceSetupToolboxLocker(AbstractDeviceInfo mediator)
            : base(mediator)
        {
        }

        /// <summary>
        /// Every restart after a cancel or a failed step comes back here and asks new-or-import
        /// again; in the callback, true means New, as its log line shows.
        /// </summary>
        protected override void PromptUserToStartNewDeviceProcess()
        {
            string text = GUIStrings.MissingDeviceSerialNumberStartupPrompt + " " + GUIStrings.SelectOptionPrompt;

            new DialogOverlayVM(text, mMediator, OnDeviceNewOrImportResponse, GUIStrings.New, GUIStrings.Import).Launch();
        }

        private void OnDeviceNewOrImportResponse(bool answer)
        {
            Common.Log.Write("User selected " + (answer ? "new" : "import"));

            if (answer)
            {
                PromptUserToEnterNewSerialNumber();
            }
            else
            {
                // Only the chosen file's folder matters later, because ImportLegacyDataPreCheck
                // reads all legacy data from that directory.
                new FilePickerOverlayVM(GUIStrings.Select + ": " + GUIStrings.Data, FilePickerTypes.LegacyBinFilesToOpen, true, 
                    OnImportDataSelected, mMediator, "sn.bin").Launch();
            }
        }

        private void OnImportDataSelected(string selectedFile)
        {
            Common.Log.Write("User selected " + selectedFile);

            // A null or empty selection sends the user back to the new-or-import choice instead of
            // trying to read any data.
            if (string.IsNullOrEmpty(selectedFile))
            {
                PromptUserToStartNewDeviceProcess();
                return;
            }

            // Exceptions thrown by the pre-check are displayed under this condition location, and
            // the fallback restarts the new-or-import prompt.
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.LegacyToolboxImportDataFileSelectInvalidSN, mMediator,
                () => ImportLegacyDataPreCheck(selectedFile), PromptUserToStartNewDeviceProcess);
        }

        private void ImportLegacyDataPreCheck(string selectedFile)
        {
            // For example, selecting C:\Import\sn.bin gives C:\Import, the folder from which
            // Serializer reads the legacy files.
            string importDirectoryPath = Path.GetDirectoryName(selectedFile);

            LegacyData legacyData = Serializer.ReadFromFiles(importDirectoryPath);
            string importDeviceSerialNumber = legacyData.SerialNumber;

            // Validation comes before the confirm dialog and before anything is stored on the
            // device.
            ValidateSerialNumber(importDeviceSerialNumber, ConditionLocations.LegacyToolboxImportDataFileSelectInvalidSN);

            Common.Log.Write("Extracted serial number " + importDeviceSerialNumber + " from legacy import data. Asking user for confirm.");
            var deviceInfo = ToolControlSystem.SerialNumberValidator.GetDeviceInfoFromSerialNumber(importDeviceSerialNumber);

            var confirmText = GUIStrings.Confirm + ": " + GUIStrings.Import + ":\n" + 
                              importDeviceSerialNumber + "\n" + deviceInfo.DefaultDescription;

            // The lambda captures the folder and the parsed data, so the confirm callback can
            // import without reading the files a second time.
            new DialogOverlayVM(confirmText, mMediator, x => OnLegacyImportDataConfirmResponse(x, importDirectoryPath, legacyData)).Launch();
        }

        private void OnLegacyImportDataConfirmResponse(bool confirmed, string importPath, LegacyData legacyData)
        {
            Common.Log.Write(string.Format("User selected {0}", confirmed));

            if (!confirmed)
            {
                PromptUserToStartNewDeviceProcess();
                return;
            }

            // The last argument is the failure recovery, called without arguments so allowRestart
            // keeps its default of true and the user returns to the new-or-import prompt.
            new PleaseWaitVM(() => ImportLegacyData(importPath, legacyData), GUIStrings.Importing, mMediator, ConditionLocations.LegacyToolboxImportDataFileSelect, 
                null, true, () => ImportLegacyDataFailureRecovery()).Launch();
        }

        private void ImportLegacyData(string importPath, LegacyData legacyData)
        {
            StoreNewSerialNumber(legacyData.SerialNumber);
            mMediator.PostSerialNumberValidateInitLoad();

            using (DbConnection con = DalFactory.GetDbConnection(mMediator.DbConnectionString))
            {
                con.Open();
                var empDb = new EmployeeDb(con, false);
                // The first listed employee, the generic one the setup stored with the device's
                // records, becomes the current employee for the import.
                var generic = empDb.GetListOfAll().First();
                // First() throws on an empty employee list, so the import cannot go on unless at
                // least one employee exists.
                mMediator.SetCurrentEmployee(generic);
            }

            // Parameter import never throws, because every failure is only logged, so a bad legacy
            // parameter does not stop the training import below.
            ImportLegacyParameters(legacyData);

            // Only toolboxes and lockers are handled; any other location type throws here, after
            // the serial number has already been stored.
            switch (mMediator.DeviceLocation.LocationType)
            {
                case LocationTypes.Toolbox:
                    // These are kept in fields because the toolbox import goes on in later
                    // callbacks, after the user dismisses the message and the hardware has
                    // initialized.
                    mToolboxLegacyData = legacyData;
                    mImportDataPath = importPath;
                    new MessageOverlayVM(GUIStrings.HardwareInitRequiredForImport, mMediator, CreateToolboxHardware).Launch();
                    break;
                case LocationTypes.Locker:
                    string statusResult = LegacyToolImporter.ImportTrainingData(legacyData, mMediator);
                    ShowLegacyImportDataResults(statusResult);
                    break;
                default:
                    throw new NotImplementedException(string.Format("Device type {0} not implemented", mMediator.DeviceLocation.LocationType));
            }
        }

        /// <summary>
        /// Each parameter has its own try/catch, so one failed update does not skip the others, and
        /// the outer catch also logs connection failures; a null BoxParameters or a null value
        /// leaves that parameter unchanged.
        /// </summary>
        private void ImportLegacyParameters(LegacyData legacyData)
        {
            try
            {
                Common.Log.Write("Attempting import of legacy parameters");
                // Copy device specific parameters from legacy data
                if (legacyData.BoxParameters != null)
                {
                    using (DbConnection con = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                    {
                        con.Open();
                        var deviceParameterManager = new DeviceParametersDb(con);
                        //Locking Delay Count
                        if (legacyData.BoxParameters.LockDelayCount != null)
                        {
                            try
                            {
                                deviceParameterManager.UpdateSingleParameter(ParameterNamesDevice.DoorLockingDelayTimeMiliSecs, null, null,
                                    legacyData.BoxParameters.LockDelayCount.Value, null, null, false);
                            }
                            catch (Exception e)
                            {
                                Common.Log.Write(e);
                            }
                        }

                        //Unlocking Delay Count
                        if (legacyData.BoxParameters.UnlockDelayCount != null)
                        {
                            try
                            {
                                deviceParameterManager.UpdateSingleParameter(ParameterNamesDevice.DoorUnlockingDelayTimeMiliSecs, null, null,
                                    legacyData.BoxParameters.UnlockDelayCount.Value, null, null, false);
                            }
                            catch (Exception e)
                            {
                                Common.Log.Write(e);
                            }
                        }

                        //RFID Read Time Milli Secs
                        if (legacyData.BoxParameters.RfidReadTimeMilliSecs != null)
                        {
                            try
                            {
                                deviceParameterManager.UpdateSingleParameter(ParameterNamesDevice.RFIDReadTimeMilliSecs, null, null,
                                    legacyData.BoxParameters.RfidReadTimeMilliSecs.Value, null, null, false);
                            }
                            catch (Exception e)
                            {
                                Common.Log.Write(e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Log.Write(e);
            }
        }

        private void ShowLegacyImportDataResults(string statusResult)
        {
            // Once the user dismisses the results, a WindowReinitializeRequestEvent is published
            // with a new empty object as its payload.
            new MessageOverlayVM(statusResult, mMediator, () => mMediator.EventManager.GetEvent<WindowReinitializeRequestEvent>().Publish(new object()))
                .Launch();
        }

        private void CreateToolboxHardware()
        {
            // This runs before the factory call, which receives the same DeviceParameters object,
            // so the device info from the imported serial number is assigned before the hardware
            // is created.
            AbstractDeviceInitializer.AssignDeviceInfoFromSerialNumber(mMediator.Device.SerialNumber, mMediator.DeviceParameters);
            mToolboxHardware = DeviceHardwareFactory.GetMainHwInterface(mMediator, mMediator.DeviceParameters, false);
            StartInitializeToolboxHardware();
        }

        private void StartInitializeToolboxHardware()
        {
            // This is also the retry entry point: a retry calls Initialize again on the existing
            // mToolboxHardware rather than creating a new object.
            mToolboxHardware.Initialize(OnToolboxHardwareInitialized);
        }

        private void OnToolboxHardwareInitialized(ToolControlSystem.ConditionInfo result)
        {
            if (result.Condition == ConditionCodes.Success)
            {
                ToolboxHardware tbxHw = (ToolboxHardware)mToolboxHardware;
                // Only the first calibration data set is used, and each of its drawer entries
                // gives one fid spacing value in pixels.
                var dataSet = tbxHw.HardwareLayer.CameraCalibrationDataSet[0];
                CameraCalibrationData.DrawerCalibrationData[] drawerCalData = dataSet.DrawerCalData;

                // ToList copies the float values now, so the list stays usable after the hardware
                // is shut down on the next line.
                var pixelsPerFidSpacingData = drawerCalData.Select(x => x.FidSpacingInPixels).ToList();

                mToolboxHardware.Shutdown(false, false, null);

                new PleaseWaitVM(() => FinishToolboxLegacyImport(pixelsPerFidSpacingData), GUIStrings.Importing, mMediator, ConditionLocations.LegacyToolboxImportDataCalibratedTrainingFiles,
                    null, true, () => ImportLegacyDataFailureRecovery()).Launch();
            }
            else if (result.Condition == ConditionCodes.CameraFidNotFound 
                     || result.Condition == ConditionCodes.CameraContrastError 
                     || result.Condition == ConditionCodes.CameraStdDevTooHighError)
            {
                // Camera calibration errors get no retry: after the message, the import continues
                // without fid spacing data, exactly as if the user had chosen to continue.
                new MessageOverlayVM(GUIStrings.LegacyImportCameraCalError, mMediator, () => OnInitFailureContinueOrShutdownSelected(true)).Launch();
            }
            else
            {
                // Any other failure shows the error first and then offers the user a choice
                // between retry and cancel.
                new ErrorMessageOverlayVM(result, mMediator, ShowUserInitFailureOptions).Launch();
            }
        }

        private void ShowUserInitFailureOptions()
        {
            new DialogOverlayVM(GUIStrings.LegacyImportHardwareErrorPrompt, mMediator, OnInitFailureOptionSelected,
                GUIStrings.Retry, GUIStrings.Cancel).Launch();
        }

        private void OnInitFailureOptionSelected(bool retrySelected)
        {
            Common.Log.Write("User selected " + (retrySelected ? "retry" : "give up"));

            if (retrySelected)
            {
                StartInitializeToolboxHardware();
            }
            else
            {
                // Declining a retry leads to a second choice, either to continue the import
                // without calibration or to shut down.
                new DialogOverlayVM(GUIStrings.ContinueLegacyImportOrShutdownAfterError, mMediator, OnInitFailureContinueOrShutdownSelected,
                    GUIStrings.Continue + " " + GUIStrings.Import, GUIStrings.Shutdown).Launch();
            }
        }

        private void OnInitFailureContinueOrShutdownSelected(bool continueImport)
        {
            Common.Log.Write("User selected " + (continueImport ? "continue import" : "shut down"));

            if (continueImport)
            {
                mToolboxHardware.Shutdown(false, false, null);

                // Passing null tells the toolbox training importer that no calibration data could
                // be read.
                new PleaseWaitVM(() => FinishToolboxLegacyImport(null), GUIStrings.Importing, mMediator, ConditionLocations.LegacyToolboxImportDataFileSelectTrainingFiles,
                    null, true, () => ImportLegacyDataFailureRecovery()).Launch();
            }
            else
            {
                mToolboxHardware.Shutdown(false, false, null);
                // With allowRestart false, the recovery clears the serial number and ends in
                // Shutdown instead of the new-or-import prompt.
                ImportLegacyDataFailureRecovery(false);
            }
        }

        private void FinishToolboxLegacyImport(List<float> pixelsPerFidSpacingData)
        {
            // Aligned foam files, unaligned foam files and drawer images are read from fixed
            // subfolders of the import folder, for example C:\Import\DrawerImages.
            var statusResult =
                Toolbox.DrawerTraining.LegacyTrainingImporter.ImportTrainingData(mToolboxLegacyData, pixelsPerFidSpacingData, mMediator,
                    Path.Combine(mImportDataPath, Path.Combine("AlignedFoamFiles")),
                    Path.Combine(mImportDataPath, Path.Combine("UnalignedFoamFiles")),
                    Path.Combine(mImportDataPath, Path.Combine("DrawerImages")));

            ShowLegacyImportDataResults(statusResult);
        }

        private void ImportLegacyDataFailureRecovery(bool allowRestart = true)
        {
            // If clearing the serial number or the follow-up step throws, the fallback restarts
            // the new-or-import prompt even when allowRestart is false.
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.LegacyToolImportStateRecovery, mMediator, () =>
            {
                using (DbConnection con = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    // clear import data
                    con.Open();
                    var deviceParameterManager = new DeviceParametersDb(con);
                    // Sets the stored device serial number parameter to null, which clears the
                    // serial number the import had stored.
                    deviceParameterManager.UpdateSingleParameter(ParameterNamesDevice.DeviceSerialNumber, null, null, null, null, null, false);
                }

                if (allowRestart)
                {
                    PromptUserToStartNewDeviceProcess();
                }
                else
                {
                    Shutdown("legacy import failure");
                }
            }, PromptUserToStartNewDeviceProcess);
        }
    }
}
