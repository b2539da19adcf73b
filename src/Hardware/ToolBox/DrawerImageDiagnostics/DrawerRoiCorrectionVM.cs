/*
 * Runs a diagnostics mode in which the user browses the trained images of drawers that have an
 * image file, scales that drawer's stored rectangles by a shared factor, and saves the scaled
 * rectangles back to the database. Construction switches the device into diagnostics operating
 * mode and logs the start. OnFinished logs the end, switches back to normal mode and invokes the
 * caller's callback. Loading a drawer resets the factor to 1.0. Each factor change rebuilds
 * mScaledDrawerRois, which is both what the overlay shows and what Save writes in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Transactions;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using static ToolControlDevice.Events;
using ToolControlGUI;
using ToolControlGUI.OpticalToolBox;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerImageDiagnostics
{
    /// <summary>
    /// Browser whose image set is the list of valid drawer numbers, with scaling enabled and the
    /// overlay toggle disabled.
    /// </summary>
    public class DrawerRoiCorrectionVM : AbstractDrawerImageBrowserVM
    {
        #region Construct

        /// <summary>
        /// Drawer numbers in browse order; mCurrentImageIndex indexes into this list.
        /// </summary>
        private readonly List<int> mValidDrawerNumbers;

        private readonly Action<object> mCallback;

        /// <summary>
        /// Keeps each drawer from the database whose drawer-image file for this device's serial
        /// number exists on disk, in the order the getter returns them; drawers without a file are
        /// skipped.
        /// </summary>
        public static List<int> GetListOfValidDrawerNumbers(IDeviceInfo info)
        {
            using (DbConnection dbConnection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                dbConnection.Open();
                List<int> preValidDrawers = new List<int>();

                foreach (WcfDrawerData drawer in (new DrawerDataDb(dbConnection).GetListOfAll()))
                {
                    FileTypesLocator file = new FileTypesLocator(new WcfFileTransferRequest()
                    {
                        Type = FileTypes.DrawerImage,
                        TypeIndex = drawer.DrawerNumber,
                        SerialNumber = info.Device.SerialNumber
                    });

                    if (File.Exists(file.FullPath))
                    {
                        preValidDrawers.Add(drawer.DrawerNumber);
                    }
                }

                return preValidDrawers;
            }
        }

        /// <summary>
        /// The title combines serial number, location name and the current UTC time in invariant
        /// format; a null list counts as zero images.
        /// </summary>
        public DrawerRoiCorrectionVM(IDeviceInfo info, List<int> validDrawerNumbers, Action<object> callback)
            : base(info, info.Device.SerialNumber + "/" + info.DeviceLocation.Name + " (" + DateTime.UtcNow.ToString("M/d/yyyy H:mm:ss", CultureInfo.InvariantCulture) + ")", validDrawerNumbers?.Count() ?? 0, true, false)
        {
            mCallback = callback;
            // Enters diagnostics mode as soon as the view model exists; OnFinished publishes the
            // return to normal mode.
            mDeviceInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
            mDeviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DiagnosticsModeStarted(Info.EventInfo, "Drawer Image Rectangle Scaling"));

            if (mImageSetCount == 0)
            {
                mValidDrawerNumbers = new List<int>();
            }
            else
            {
                // The list is copied, so later changes to the caller's list do not affect
                // browsing.
                mValidDrawerNumbers = validDrawerNumbers.ToList();
            }


            // Loads the first drawer's image and rectangles, which also sets the factor to 1.0.
            UpdateImageAndRois();
        }

        /// <summary>
        /// Returns a NotSet condition for this location without inspecting the hardware argument.
        /// </summary>
        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            return new ConditionInfo(ConditionCodes.NotSet, ConditionLocations.RoiDiagnostics_PreConditionCheck);
        }

        /// <summary>
        /// Shows a warning dialog each time the overlay activates; declining it leads to
        /// OnUserWarningAcknowledged cancelling the overlay.
        /// </summary>
        public override void Activate()
        {
            base.Activate();

            string message = GUIStrings.RoiScalingDiagnosticsButton + "\n" + GUIStrings.Warning + "\n" + GUIStrings.OnlyProceedWithTechSupport + "\n"
                                + GUIStrings.ImproperUseWillAffectSystemOperation;

            new DialogOverlayVM(message, mDeviceInfo, OnUserWarningAcknowledged, GUIStrings.Continue, GUIStrings.Cancel).Launch();
        }

        private void OnUserWarningAcknowledged(bool keepGoing)
        {
            if (!keepGoing)
            {
                // exit the first overlay
                CancelCommandExecute();
            }
        }

        /// <summary>
        /// overridding the Finished function to exit diag mode
        /// </summary>
        protected override void OnFinished()
        {
            // Logs the end, restores normal mode and notifies the caller before the base finish
            // runs.
            mDeviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DiagnosticsModeEnded(Info.EventInfo, "Drawer Image Rectangle Scaling"));
            mDeviceInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            mCallback?.Invoke(null);
            base.OnFinished();
        }

        #endregion construct

        #region save

        protected override bool SaveImageCommandCanExecute()
        {
            // Saving is possible only after the factor moves away from 1.0; since loading a drawer
            // resets it, unscaled rectangles are never written back.
            return (ScaleFactor != 1.0);
        }


        private void SaveNewScaleFactor()
        {

            // Runs on a background task with a display handler, so the database work does not
            // block the UI thread.
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.RoiDiagnostics_SaveScaleFactor, mDeviceInfo, () =>
            {
                // Step 1: Update the rows
                if (mCurrentImageIndex < 0 || mCurrentImageIndex >= mImageSetCount)
                {
                    Common.Log.Write(Common.Log.Type.Error, $@"Index out of range.  Index {mCurrentImageIndex} set count {mImageSetCount}");
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.OutOfRangeException, ConditionLocations.RoiDiagnostics_SaveScaleFactor));
                }
                // The range check above guards this lookup; the drawer number ties the
                // pending-update record to the drawer.
                int drawerNumber = mValidDrawerNumbers[mCurrentImageIndex];
                // Rectangle updates and the pending-update record are committed together; without
                // ts.Complete the scope rolls all of them back on dispose.
                using (TransactionScope ts = new TransactionScope())
                {
                    using (DbConnection dbConnection = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
                    {
                        dbConnection.Open();
                        LogInfo logInfo = new LogInfo(dbConnection, mDeviceInfo.CurrentEmployee.Id, System.DateTime.UtcNow);

                        // update the rois
                        foreach (WcfRoi r in mScaledDrawerRois)
                        {
                            // Writes each scaled rectangle through the updater with this
                            // location's id, using the shared change-log info.
                            RoiUpdater updater = new RoiUpdater(r, false, mDeviceInfo.DeviceLocation.Id);
                            updater.ManageUpdate(logInfo);
                        }

                        // update the last update time for this drawer
                        WcfPendingUpdate drawerUpdate = new WcfPendingUpdate()
                        {
                            UpdateId = drawerNumber,
                            TimeUpdated = DateTime.UtcNow,
                            LocationId = mDeviceInfo.DeviceLocation.Id,
                            UpdateType = PendingUpdateTypes.RoiScaleFactor,
                        };

                        // Records the drawer number under the RoiScaleFactor update type with the
                        // current UTC time for this location.
                        new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(drawerUpdate);
                    }

                    ts.Complete();
                }

                mDeviceInfo.SaveEventLogToDatabase(TrainingLogBuilder.DrawerRectanglesScaleFactorCorrected(mValidDrawerNumbers[mCurrentImageIndex], ScaleFactor, mDeviceInfo.EventInfo));
                // Reloading reads the rectangles just saved and resets the factor to 1.0, so Save
                // becomes disabled after the refresh.
                UpdateImageAndRois();
                ThreadHelper.RefreshCommandCanExecute();

            }, null);
        }


        #endregion save

        #region Scale_Factor

        // Commands

        private List<WcfRoi> mScaledDrawerRois = new List<WcfRoi>();
        /// <summary>
        /// The factor stays between 0.8 and 1.2 and moves by 0.0025 per minor step or 0.02 per
        /// major step.
        /// </summary>
        private const double MAX_SCALE_FACTOR = 1.2;
        private const double MIN_SCALE_FACTOR = 0.8;
        private const double SCALE_FACTOR_MINOR_STEP = 0.0025;
        private const double SCALE_FACTOR_MAJOR_STEP = 0.02;

        protected override void ChangeScaleFactorCommandExecute(bool increase, bool majorStep)
        {
            double stepSize = majorStep ? SCALE_FACTOR_MAJOR_STEP : SCALE_FACTOR_MINOR_STEP;
            // A step is applied only if the result stays inside the bounds; from 1.0 a major
            // increase gives 1.02, but at 1.19 an increase is refused because 1.19 is not below
            // 1.2 - 0.02 = 1.18.
            if (increase && ScaleFactor < (MAX_SCALE_FACTOR - stepSize))
            {
                ScaleFactor += stepSize;
            }
            if (!increase && ScaleFactor > (MIN_SCALE_FACTOR + stepSize))
            {
                ScaleFactor -= stepSize;
            }
        }


        protected override bool ChangeScaleFactorCommandCanExecute()
        {
            return true;
        }

        /// <summary>
        /// Builds new rectangles rather than changing mDrawerRois, so the unscaled set is kept for
        /// later factors; values are truncated, for example X 99 at factor 1.0025 gives 99.2475 and
        /// becomes 99.
        /// </summary>
        protected override void ApplyScaleFactor()
        {

            List<WcfRoi> scaledRois = new List<WcfRoi>();
            if (mDrawerRois != null)
            {
                foreach (WcfRoi r in mDrawerRois)
                {
                    scaledRois.Add(new WcfRoi()
                    {
                        ID = r.ID,
                        X = (int)(r.X * mScaleFactor),
                        Y = (int)(r.Y * mScaleFactor),
                        Height = (int)(r.Height * mScaleFactor),
                        Width = (int)(r.Width * mScaleFactor)
                    });

                }
                // Replaced only when rectangles are loaded; with no loaded set the previous scaled
                // list stays.
                mScaledDrawerRois = scaledRois;
                OnPropertyChanged(nameof(DrawerRois));
            }
        }

        #endregion Scale_Factor

        #region Image_Rois

        /// <summary>
        /// Validates the index, shows the drawer number in the user text, loads that drawer's
        /// trained image for this device, and returns the drawer number captured inside the
        /// error-handled delegate.
        /// </summary>
        protected override int UpdateImage()
        {
            int drawer = -1;

            Info.ErrorHandlerFactory(delegate ()
            {
                // Step 1: Update the Image
                if (mCurrentImageIndex < 0 || mCurrentImageIndex >= mImageSetCount)
                {
                    Common.Log.Write(Common.Log.Type.Error, $@"Index out of range.  Index {mCurrentImageIndex} set count {mImageSetCount}");
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.OutOfRangeException, ConditionLocations.TrainCarriageImageDiagnostics_UpdateImage));
                }
                drawer = mValidDrawerNumbers[mCurrentImageIndex];
                UpdateUserText($"{GUIStrings.DrawerAbbrev} {drawer}");

                DrawerImage = new TrainedDrawerImageGetter(drawer, mDeviceInfo.Device.SerialNumber).ImageSource;

            }, ConditionLocations.TrainCarriageImageDiagnostics_UpdateImage);
            return drawer;
        }

        /// <summary>
        /// The base call must load mDrawerRois first, because setting ScaleFactor runs
        /// ApplyScaleFactor on them; resetting to 1.0 makes the overlay start unscaled.
        /// </summary>
        protected override void UpdateRois(int drawerNumber)
        {
            base.UpdateRois(drawerNumber);
            ScaleFactor = 1.0;
        }


        /// <summary>
        /// The overlay always shows the rectangles at the current factor, which are the ones a save
        /// would write.
        /// </summary>
        protected override IEnumerable<WcfRoi> GetRois()
        {
            return mScaledDrawerRois;
        }


        protected override void SaveImageCommandExecute()
        {
            SaveNewScaleFactor();
        }

        #endregion Rois
    }
}
