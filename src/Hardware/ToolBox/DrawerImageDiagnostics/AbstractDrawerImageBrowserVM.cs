/*
 * Provides a base view model for stepping through a set of drawer images, showing the current
 * image with an overlay of rectangles loaded from the database for that drawer. The Next and
 * Previous commands move mCurrentImageIndex with wrap-around and then call UpdateImageAndRois,
 * which gets the drawer number from the derived class's UpdateImage, passes it to UpdateRois and
 * raises a change for DrawerRois. Derived classes supply the image loading, the rectangles to
 * display and the save action. They can opt into scaling by overriding the scale-factor hooks,
 * which do nothing and are disabled here. Commands are built only when the image set is non-empty.
 */
using System.Windows.Input;
using ToolControlGUI.Shared;
using ToolControlGUI;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using System.Collections.Generic;
using System.Windows.Media;
using ToolControlDatabase.Getters;
using ToolControlSystem;
using System.Data.Common;
using ToolControlDatabase;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.DrawerImageDiagnostics
{
    /// <summary>
    /// Base class for image browsers; concrete types implement UpdateImage, GetRois and
    /// SaveImageCommandExecute.
    /// </summary>
    public abstract class AbstractDrawerImageBrowserVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>
        /// Zero-based position in the image set, kept within 0 to mImageSetCount - 1 by the
        /// navigation methods.
        /// </summary>
        protected int mCurrentImageIndex;

        /// <summary>
        /// Title text that UpdateUserText always puts on the first line of UserInstructions.
        /// </summary>
        protected readonly string FirstLineInfo;
        #region constructors

        protected readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Number of images to browse; it is the bound the Next and Previous commands wrap at.
        /// </summary>
        protected int mImageSetCount;

        /// <summary>
        /// With zero images the user text reads "none" and HasImages is false, and no command
        /// object is created, so all six command properties stay null.
        /// </summary>
        protected AbstractDrawerImageBrowserVM(IDeviceInfo info, string titleIdText, int imageSetCount, bool roiScalingEnabled = false, bool roiToggleEnabled = true)
            : base(string.Empty, info)
        {
            mDeviceInfo = info;
            mImageSetCount = imageSetCount;
            RoiScalingIsEnabled = roiScalingEnabled;
            RoiToggleIsEnabled = roiToggleEnabled;

            FirstLineInfo = titleIdText;
            if (imageSetCount == 0)
            {
                UpdateUserText(GUIStrings.ArchiveImage + ": " + GUIStrings.None);
                mCurrentImageIndex = 0;
                HasImages = false;
            }
            else
            {
                HasImages = true;

                NextCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.DrawerImageBrowser_Next)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => NextCommandExecute()
                };
                PreviousCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.DrawerImageBrowser_Prior)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => PreviousCommandExecute()
                };
                SaveCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.DrawerImageBrowser_Save)
                {
                    CanExecuteDelegate = x => SaveImageCommandCanExecute(),
                    ExecuteDelegate = x => SaveImageCommandExecute()
                };

                ToggleRoiOverlayCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.RoiDiagnostics_ToggleOverlay)
                {
                    CanExecuteDelegate = x => ToggleRoiOverlayCommandCanExecute(),
                    ExecuteDelegate = x => ToggleRoiOverlayCommandExecute()
                };
                // The command parameter is cast to bool and selects a major (true) or minor
                // (false) step, so the view must pass a bool.
                IncreaseScaleFactorCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.RoiDiagnostics_Scale)
                {
                    CanExecuteDelegate = x => ChangeScaleFactorCommandCanExecute(),
                    ExecuteDelegate = x => ChangeScaleFactorCommandExecute(true, (bool)x)
                };
                DecreaseScaleFactorCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.RoiDiagnostics_Scale)
                {
                    CanExecuteDelegate = x => ChangeScaleFactorCommandCanExecute(),
                    ExecuteDelegate = x => ChangeScaleFactorCommandExecute(false, (bool)x)
                };
            }
            // Every browser starts on the first image whatever the count.
            mCurrentImageIndex = 0;
        }

        
        public bool RoiScalingIsEnabled
        { get; }
        public bool RoiToggleIsEnabled
        { get; }

        #endregion constructors

        #region Commands

        public ICommand NextCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ToggleRoiOverlayCommand { get; }
        public ICommand IncreaseScaleFactorCommand { get; }
        public ICommand DecreaseScaleFactorCommand { get; }

        #endregion Commands

        #region Image

        public bool HasImages { get; }

        public ImageSource DrawerImage
        {
            get => mDrawerImage;
            set
            {
                mDrawerImage = value;
                OnPropertyChanged(nameof(DrawerImage));
            }
        }

        private ImageSource mDrawerImage = null;

        

        /// <summary>
        /// Unscaled rectangles for the shown drawer, replaced by each UpdateRois call;
        /// mEnableDrawerRois is the flag flipped by the toggle command.
        /// </summary>
        protected List<WcfRoi> mDrawerRois;
        protected List<WcfRoi> mNoRois = new List<WcfRoi>();
        protected bool mEnableDrawerRois;

        /// <summary>
        /// Opens a new connection per call and loads the rectangles stored for this device's
        /// location and the given drawer.
        /// </summary>
        protected virtual void UpdateRois(int drawerNumber)
        {
            using (DbConnection dbConnection = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                dbConnection.Open();
                mDrawerRois = (new WcfRoiGetter(dbConnection)).FilterByLocationIdAndDrawer(mDeviceInfo.DeviceLocation.Id, drawerNumber);
            }
        }

        #endregion Image

        /// <summary>
        /// UpdateImage must run first because its return value is the drawer number used to look up
        /// the rectangles; the change notification comes last so the view reads the new set.
        /// </summary>
        protected void UpdateImageAndRois()
        {
            int drawer = UpdateImage();

            UpdateRois(drawer);

            OnPropertyChanged(nameof(DrawerRois));
        }

        #region Navigation

        /// <summary>
        /// Example with three images: index 2 becomes 3, which is not below the count, so it wraps
        /// to 0.
        /// </summary>
        private void NextCommandExecute()
        {
            mCurrentImageIndex++;

            if (mCurrentImageIndex >= mImageSetCount)
            {
                mCurrentImageIndex = 0;
            }

            UpdateImageAndRois();
        }

        /// <summary>
        /// Example with three images: index 0 becomes -1 and wraps to 2, the last image.
        /// </summary>
        private void PreviousCommandExecute()
        {
            mCurrentImageIndex--;

            if (mCurrentImageIndex < 0)
            {
                mCurrentImageIndex = mImageSetCount - 1;
            }

            UpdateImageAndRois();
        }

        /// <summary>
        /// Loads the image for mCurrentImageIndex and returns the drawer number it belongs to.
        /// </summary>
        protected abstract int UpdateImage();

        #endregion Navigation

        #region Save
        protected abstract void SaveImageCommandExecute();

        /// <summary>
        /// Combines the fixed title line with a per-image detail line.
        /// </summary>
        protected void UpdateUserText(string detailText)
        {
            UserInstructions = FirstLineInfo + "\n" + detailText;
        }

        protected virtual bool SaveImageCommandCanExecute()
        {
            return true;
        }

        #endregion Save


        #region Show Rois

        private void ToggleRoiOverlayCommandExecute()
        {
            mEnableDrawerRois = !mEnableDrawerRois;
            OnPropertyChanged(nameof(DrawerRois));
        }

        protected virtual bool ToggleRoiOverlayCommandCanExecute()
        {
            return true;
        }

        /// <summary>
        /// Evaluated on every read, so raising a change for DrawerRois makes the view call GetRois
        /// again.
        /// </summary>
        public IEnumerable<WcfRoi> DrawerRois
        { get { return GetRois(); } }

        protected abstract IEnumerable<WcfRoi> GetRois();

        #endregion Show Rois

        #region ScaleFactor

        protected double mScaleFactor = 1.0;

        /// <summary>
        /// The new value is stored before ApplyScaleFactor runs so overrides see it; the value is
        /// then copied to ScaleFactorDisplay.
        /// </summary>
        public double ScaleFactor
        {
            get { return mScaleFactor; }
            set
            {
                mScaleFactor = value;
                ApplyScaleFactor();

                OnPropertyChanged(nameof(ScaleFactor));

                ScaleFactorDisplay = value;
                OnPropertyChanged(nameof(ScaleFactorDisplay));
            }
        }


        public double ScaleFactorDisplay
        { get; private set; }

        /// <summary>
        /// Hook for recomputing scaled content; empty here.
        /// </summary>
        protected virtual void ApplyScaleFactor()
        { }

        /// <summary>
        /// Hook for the increase and decrease commands; empty here.
        /// </summary>
        protected virtual void ChangeScaleFactorCommandExecute(bool increase, bool majorStep)
        { }

        /// <summary>
        /// Scale commands are disabled unless a derived class enables them.
        /// </summary>
        protected virtual bool ChangeScaleFactorCommandCanExecute()
        {
            return false;
        }


        #endregion ScaleFactor


    }
}
