/*
 * Builds the options dialog shown after a drawer is picked for retraining. It turns the user's
 * check boxes into a DrawerRetrainModes flag set and hands it, with the drawer number, to the
 * callback. The constructor reads the drawer's stored data once. Unless both camera and signature
 * training are recorded as valid, the dialog is locked to full training. Setting FullTraining or
 * TrainPresent cascades into the dependent flags through their setters. Finish and Cancel both run
 * the base command first and then invoke the callback; Cancel always reports None.
 */
using System;
using System.Data.Common;
using Common;
using ToolControlDatabase;
using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedText;
using ToolControlSystem;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDatabase.Update;
using static ToolControlDevice.Hardware.Toolbox.UserControls.DrawerRetrainSelectorMenuVM;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class DrawerRetrainOptionsSelectVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>
        /// Receives the chosen modes and mDrawerNumber on Finish or Cancel; when it is null,
        /// nothing is reported.
        /// </summary>
        private readonly System.Action<DrawerRetrainSelectorMenuVM.DrawerRetrainModes, int> mCallback;
        private readonly int mDrawerNumber;
        private bool mFullTraining;
        private bool mTrainPresent;
        private bool mTrainAbsent;
        private bool mUpdateTrainingImage;

        /// <summary>
        /// Opens a connection only for this lookup, and the using block disposes it. Full training
        /// is forced in three cases: there is no record for the drawer, ValidCameraTraining is
        /// false, or ValidSignatureTraining is false. In each case OnlyFullTrainingSupported is set
        /// and FullTraining is pre-selected, and its setter also ticks the three partial options.
        /// </summary>
        public DrawerRetrainOptionsSelectVM(int drawerNumber, IDeviceInfo info, System.Action<DrawerRetrainSelectorMenuVM.DrawerRetrainModes, int> callback) 
            : base($"{GUIStrings.SelectDrawerTrainingOptions} ({drawerNumber})", info)
        {
            mCallback = callback;
            mDrawerNumber = drawerNumber;

            using(var con = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                con.Open();

                var db = new DrawerDataDb(con);

                var drawerData = db.GetByDrawerNumber(drawerNumber);

                if (drawerData != null && drawerData.ValidCameraTraining && drawerData.ValidSignatureTraining)
                    OnlyFullTrainingSupported = false;
                else
                {
                    OnlyFullTrainingSupported = true;
                    FullTraining = true;
                }
            }

        }
        /// <summary>
        /// Fixed at construction; true means the drawer lacks valid camera or signature training,
        /// so only full training can be chosen.
        /// </summary>
        public bool OnlyFullTrainingSupported { get; }

        public bool FullTraining 
        { 
            get => mFullTraining; 
            // Turning full training on forces all three partial options on. Turning it off leaves
            // them as they were.
            set
            {
                mFullTraining = value;
                if (value)
                {
                    TrainAbsent = true;
                    TrainPresent = true;
                    UpdateTrainingImage = true;
                }
                OnPropertyChanged(nameof(FullTraining));
            } 
        }
        public bool TrainAbsent 
        { 
            get => mTrainAbsent; 
            set
            {
                mTrainAbsent = value;
                OnPropertyChanged(nameof(TrainAbsent));
            }
        }
        public bool TrainPresent
        { 
            get => mTrainPresent; 
            set
            {
                mTrainPresent = value;
                // Present training implies a new training image, so setting this true also sets
                // UpdateTrainingImage. Clearing it does not clear the image option.
                if (value)
                    UpdateTrainingImage = true;

                OnPropertyChanged(nameof(TrainPresent));
            }
        }
        public bool UpdateTrainingImage
        { 
            get => mUpdateTrainingImage; 
            set
            {
                mUpdateTrainingImage = value;
                OnPropertyChanged(nameof(UpdateTrainingImage));
            }
        }

        /// <summary>
        /// Finish is enabled only when at least one option is ticked; with all four false the user
        /// can only cancel.
        /// </summary>
        protected override bool FinishCommandCanExecute()
        {
            return FullTraining || TrainAbsent || TrainPresent || UpdateTrainingImage;
        }
        protected override void CancelCommandExecute()
        {
            base.CancelCommandExecute();

            // None tells the selector menu the user backed out, and OnModeSelectedCallback then
            // logs and launches nothing.
            mCallback?.Invoke(DrawerRetrainModes.None, mDrawerNumber);
        }
        protected override void FinishCommandExecute()
        {
            DrawerRetrainModes mode = DrawerRetrainModes.None;

            // Full training is reported as Cameras alone; the partial flags are not added even
            // though the FullTraining setter ticked them. Example: full training gives Cameras
            // (16), while Absent plus TrainingImage without full training gives 2 | 8 = 10.
            if (FullTraining)
            {
                mode |= DrawerRetrainModes.Cameras;
            }
            else
            {
                if(TrainAbsent)
                    mode |= DrawerRetrainModes.Absent;
                if (TrainPresent)
                    mode |= DrawerRetrainModes.Present;
                if (UpdateTrainingImage)
                    mode |= DrawerRetrainModes.TrainingImage;
            }


            // The base finish handling runs before the callback launches the next overlay.
            base.FinishCommandExecute();

            mCallback?.Invoke(mode, mDrawerNumber);
        }
    }
}
