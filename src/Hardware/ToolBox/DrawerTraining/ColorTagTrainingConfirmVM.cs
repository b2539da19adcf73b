/*
 * A WPF overlay that walks the user through the detected color tag changes one item at a time. The
 * user picks one of four options for each item, then confirms a summary. CurrentItemNumber drives
 * the screen: setting it loads that item's master tool, tool details, tags, option texts and ROI.
 * Setting it past TotalItems opens the summary dialog instead of moving. On confirm, OnFinished
 * runs and the callback receives the same list, whose UserSelectedOption values were written
 * directly by SelectOptionCommandExecute. ColorTagTrainingUserOption is one option row; an empty
 * description marks it unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.OpticalToolBox;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Images;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// Works on the caller's ColorTagChangeInfo objects in place, so the caller's list carries the
    /// choices without a copy.
    /// </summary>
    public class ColorTagTrainingConfirmVM : AbstractStandardDeviceOverlayVM         
    {
        /// <summary>
        /// Invoked only after the user confirms the summary dialog; a null callback is skipped.
        /// </summary>
        readonly Action<List<ColorTagChangeInfo>> mCallback;
        /// <summary>
        /// 1-based position in mChangeList. It stays 0 until the constructor assigns 1, and when
        /// the list is empty it stays 0 for good.
        /// </summary>
        private int mCurrentItemNumber;
        private string mStepSummaryString;
        private string mItemChangeString;
        private int mTotalItems;
        private bool mShowLocateImage;
        private readonly int mDrawerNumber;
        private readonly ToolDisplayCache mToolDisplayCache;
        /// <summary>
        /// The list passed in by the caller; its order defines item numbers and it is never resized
        /// here.
        /// </summary>
        private readonly List<ColorTagChangeInfo> mChangeList;

        private int? mSelectedItemColorTag;
        private int? mSelectedItemPreviousColorTag;

        public ColorTagTrainingConfirmVM(int drawerNumber, List<ColorTagChangeInfo> tagChangeList, ToolDisplayCache toolDisplayCache, IDeviceInfo info, Action<List<ColorTagChangeInfo>> callback) :
            base("", info, HelpMenuKey.HelpKeyUnknown, false)
        {
            mCallback = callback;
            mChangeList = tagChangeList;
            mDrawerNumber = drawerNumber;
            mToolDisplayCache = toolDisplayCache;

            // Created before CurrentItemNumber is set, because SetupSelectedItem writes to IdCard.
            IdCard = new ToolIdCardVM(info);

            // Must be set before CurrentItemNumber, whose setter compares against it.
            TotalItems = tagChangeList.Count;

            DrawerImageSource = new TrainedDrawerImageGetter(drawerNumber, info.Device.SerialNumber).ImageSource;

            // The order is fixed: SetupOptionTextForItem addresses these by index 0 to 3, so
            // reordering would put each description on the wrong option.
            UserOptionsList = new List<ColorTagTrainingUserOption>()
            {
                new ColorTagTrainingUserOption(ColorTagChangeUserOptions.AcceptChangeToExistingTool),
                new ColorTagTrainingUserOption(ColorTagChangeUserOptions.AcceptChangeNewTool),
                new ColorTagTrainingUserOption(ColorTagChangeUserOptions.RejectChangeIncorrectValue),
                new ColorTagTrainingUserOption(ColorTagChangeUserOptions.RejectChangeToolMissing),
            };

            // Loads the first item. With an empty list, 1 exceeds TotalItems of 0, so the summary
            // prompt opens right away with neither count line.
            CurrentItemNumber = 1;

            // -------------
            // Init Commands
            // -------------

            NavigateBackCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ColorTagChangeNavigateBack, HandlerType.WPF)
            {
                CanExecuteDelegate = x => NavigateBackCommandCanExecute(),
                ExecuteDelegate = x => NavigateBackCommandExecute()
            };

            // Enabled only once the shown item has an option chosen; stepping forward from the
            // last item opens the summary.
            NavigateForwardCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ColorTagChangeNavigateForward, HandlerType.WPF)
            {
                CanExecuteDelegate = x => NavigateForwardCommandCanExecute(),
                ExecuteDelegate = x => NavigateForwardCommandExecute()
            };

            // Only toggles ShowLocateImage; it never changes the current item.
            LocateToolCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ColorTagChangeLocateTool, HandlerType.WPF)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => LocateToolCommandExecute()
            };

            // The command parameter is unboxed to ColorTagChangeUserOptions, so a parameter of any
            // other type throws InvalidCastException.
            SelectOptionCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ColorTagChangeSelectOption, HandlerType.WPF)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => SelectOptionCommandExecute((ColorTagChangeUserOptions)x)
            };
        }

        public List<ColorTagTrainingUserOption> UserOptionsList { get; }

        public int CurrentItemNumber
        {
            get => mCurrentItemNumber;
            set
            {
                // Moving past the last item shows the summary but leaves the index unchanged.
                // Cancelling the dialog therefore keeps the user on the last item.
                if (value > TotalItems)
                {
                    ShowUserConfirmPrompt();
                    return;
                }

                // Values below 1 are ignored without notice, which keeps NavigateBack from going
                // under the first item.
                if (value >= 1)
                {
                    mCurrentItemNumber = value;
                    SetupSelectedItem();
                    OnPropertyChanged(nameof(CurrentItemNumber));
                }
            }
        }

        private void ShowUserConfirmPrompt()
        {
            // Only the two Accept options count as changes; rejected and still unselected items
            // all fall into the decline count. For example, with 5 items and 3 accepted, the
            // dialog reads Accept 3 and Decline 2.
            var changeCount = mChangeList.Count(c => c.UserSelectedOption == ColorTagChangeUserOptions.AcceptChangeNewTool || c.UserSelectedOption == ColorTagChangeUserOptions.AcceptChangeToExistingTool);
            var noChangeCount = mChangeList.Count - changeCount;

            var msg1 = changeCount > 0 ? $"\n{GUIStrings.Accept} {changeCount} {GUIStrings.ColorTagChanges}" : string.Empty;
            var msg2 = noChangeCount > 0 ? $"\n{GUIStrings.Decline} {noChangeCount} {GUIStrings.ColorTagChanges}" : string.Empty;
            new DialogOverlayVM($"{GUIStrings.ToolSummary}:{msg1}{msg2}", Info, OnUserFinishedResponse, GUIStrings.Confirm, GUIStrings.Cancel).Launch();
        }

        /// <summary>
        /// A false response, from Cancel, does nothing and leaves the overlay open on the current
        /// item.
        /// </summary>
        void OnUserFinishedResponse(bool isFinished)
        {
            if (isFinished)
            {
                // The overlay is finished before the callback runs, so the caller acts on the list
                // after this overlay is done.
                OnFinished();
                mCallback?.Invoke(mChangeList);
            }
        }

        public string StepSummaryString
        {
            get => mStepSummaryString;
            set
            {
                mStepSummaryString = value;
                OnPropertyChanged(nameof(StepSummaryString));
            }
        }

        public string ItemChangeString
        {
            get => mItemChangeString;
            set
            {
                mItemChangeString = value;
                OnPropertyChanged(nameof(ItemChangeString));
            }
        }

        public int TotalItems
        {
            get => mTotalItems;
            set
            {
                mTotalItems = value;
                OnPropertyChanged(nameof(TotalItems));
            }
        }

        public ObservableCollectionRange<WcfRoi> RoiCollection { get; } = new ObservableCollectionRange<WcfRoi>();

        public ToolIdCardVM IdCard { get; }

        public bool ShowLocateImage
        {
            get => mShowLocateImage;
            set
            {
                mShowLocateImage = value;
                OnPropertyChanged(nameof(ShowLocateImage));
            }
        }

        public ImageSource DrawerImageSource { get; }

        public int? SelectedItemColorTag
        {
            get => mSelectedItemColorTag;
            set
            {
                mSelectedItemColorTag = value;
                OnPropertyChanged(nameof(SelectedItemColorTag));
            }
        }

        public int? SelectedItemPreviousColorTag
        {
            get => mSelectedItemPreviousColorTag;
            set
            {
                mSelectedItemPreviousColorTag = value;
                OnPropertyChanged(nameof(SelectedItemPreviousColorTag));
            }
        }

        public ICommand NavigateForwardCommand { get; }

        public ICommand NavigateBackCommand { get; }

        public ICommand SelectOptionCommand { get; }

        public ICommand LocateToolCommand { get; }

        // --------------
        // Implementation
        // --------------

        private string GetCurrentItemCustomInfo(WcfTool tool)
        {
            // Joins only the non-empty parts with ", ", for example "CustomerIdAbbreviation: A12,
            // SerialNumberAbbreviation: 77". A user-defined field appears only when both its
            // cached title and the tool's value are set. It returns an empty string when nothing
            // is set.
            var toolDetails = new List<string>();
            if (!string.IsNullOrEmpty(tool.CustomerID))
            {
                toolDetails.Add(GUIStrings.CustomerIdAbbreviation + ": " + tool.CustomerID);
            }

            if (!string.IsNullOrEmpty(tool.SerialNumber))
            {
                toolDetails.Add(GUIStrings.SerialNumberAbbreviation + ": " + tool.SerialNumber);
            }

            if (!string.IsNullOrEmpty(mToolDisplayCache.UserDefinedFieldTitle01) && !string.IsNullOrEmpty(tool.User01))
            {
                toolDetails.Add($"{mToolDisplayCache.UserDefinedFieldTitle01}: {tool.User01}");
            }

            if (!string.IsNullOrEmpty(mToolDisplayCache.UserDefinedFieldTitle02) && !string.IsNullOrEmpty(tool.User02))
            {
                toolDetails.Add($"{mToolDisplayCache.UserDefinedFieldTitle02}: {tool.User02}");
            }

            return string.Join(", ", toolDetails);
        }

        void SetupSelectedItem()
        {
            // Converts the 1-based item number to a list index; callers guarantee the value is
            // between 1 and TotalItems.
            var detail = mChangeList[mCurrentItemNumber - 1];
            IdCard.ChangeSelection(detail.MasterTool, GetCurrentItemCustomInfo(detail.ToolInfo));

            SelectedItemColorTag = detail.TagIs;
            SelectedItemPreviousColorTag = detail.TagWas;
            SetupOptionTextForItem(detail);

            // The ROI collection always holds exactly the current pocket's ROI, replacing the
            // previous item's.
            RoiCollection.ClearAndAddRange(new List<WcfRoi>() { detail.PocketRoi });

            // For example, "Drawer 3 … changes (2 / 5)", built from the ColorIdTag text and the
            // current and total counts.
            StepSummaryString = $"{GUIStrings.Drawer} {mDrawerNumber} {GUIStrings.ColorIdTag} changes ({CurrentItemNumber} / {TotalItems})";
        }

        /// <summary>
        /// Fills the headline and the four option descriptions according to which of TagRemoved,
        /// TagAdded or TagUpdated is set. An option given an empty description becomes unavailable
        /// through its Description setter.
        /// </summary>
        void SetupOptionTextForItem(ColorTagChangeInfo item)
        {
            // /////////////////////////////////////
            // Setup Text for Additional Information
            //
            if (item.TagRemoved)
            {
                ItemChangeString = "Existing tag value not detected";
                UserOptionsList[0].Description = "Tag was removed from tool";
                // With a swap candidate, option 1 describes an untagged replacement tool.
                // SelectOptionCommandExecute then refuses that option for removed tags.
                if (item.HasSwapCandidate)
                {
                    UserOptionsList[1].Description = "Swapped old tool, new tool is not tagged";
                }

                else
                {
                    UserOptionsList[1].Description = string.Empty;
                }

                UserOptionsList[2].Description = "Didn't detect the correct tag, ignore changes";
                UserOptionsList[3].Description = "Tagged tool not available for training.  Ignore changes";
            }

            else if (item.TagAdded)
            {
                ItemChangeString = "New tag detected";
                // A swap candidate moves the accept text from option 0 to option 1, so only one
                // accept option is available at a time.
                if (item.HasSwapCandidate)
                {
                    UserOptionsList[0].Description = string.Empty;
                    UserOptionsList[1].Description = "Swapped old tool with new tagged tool";
                }

                else
                {
                    UserOptionsList[0].Description = "Added tag to tool";
                    UserOptionsList[1].Description = string.Empty;
                }

                UserOptionsList[2].Description = "Ignore changes (wrong value or tool missing)";
                UserOptionsList[3].Description = string.Empty;
            }

            else if (item.TagUpdated)
            {
                ItemChangeString = "Tag change detected";
                if (item.HasSwapCandidate)
                {
                    UserOptionsList[0].Description = string.Empty;
                    UserOptionsList[1].Description = "Swapped old tool with new tagged tool";
                }

                else
                {
                    UserOptionsList[0].Description = "Tag was replaced on tool";
                    UserOptionsList[1].Description = string.Empty;
                }

                UserOptionsList[2].Description = "Didn't detect the correct tag, ignore changes";
                UserOptionsList[3].Description = "Tagged tool not available for training.  Ignore changes";
            }

            foreach (var uo in UserOptionsList)
            {
                // Restores the highlight from the item's stored choice, so going back shows what
                // was picked earlier.
                uo.IsCurrentlySelected = (uo.OptionValue == item.UserSelectedOption);
            }
        }

        bool NavigateBackCommandCanExecute()
        {
            // Back is disabled on the first item.
            return mCurrentItemNumber > 1;
        }

        void NavigateBackCommandExecute()
        {
            CurrentItemNumber--;
        }

        bool NavigateForwardCommandCanExecute()
        {
            // True only while no item has been loaded, as with an empty list. Stepping forward
            // then opens the summary prompt.
            if (mCurrentItemNumber < 1)
            {
                return true;
            }

            var curr = mChangeList[mCurrentItemNumber - 1];
            // Forward is blocked until the current item has an option other than NotSelected.
            return curr.UserSelectedOption != ColorTagChangeUserOptions.NotSelected;
        }

        void NavigateForwardCommandExecute()
        {
            CurrentItemNumber++;
        }

        void SelectOptionCommandExecute(ColorTagChangeUserOptions optionSelected)
        {
            // Changes the item currently shown; the choice is stored on the caller's
            // ColorTagChangeInfo.
            var item = mChangeList[mCurrentItemNumber - 1];

            // Tag moved to new tool
            //
            if ((optionSelected == ColorTagChangeUserOptions.AcceptChangeNewTool) && item.HasSwapCandidate && item.TagRemoved)
            {
                // The choice is refused and not stored, so the item keeps whatever option it had
                // before.
                new MessageOverlayVM(GUIStrings.ColorTagSwapRequiresTaggedNewTool, Info).Launch();
                return;
            }

            // The new option is written to the item before the highlights update, and
            // NavigateForward can then enable.
            item.UserSelectedOption = optionSelected;
            foreach (var uo in UserOptionsList)
            {
                uo.IsCurrentlySelected = (uo.OptionValue == optionSelected);
            }
        }

        void LocateToolCommandExecute()
        {
            // Each call flips the flag, so the same command both shows and hides the locate image.
            ShowLocateImage = !ShowLocateImage;
        }
    }

    /// <summary>
    /// One selectable option row bound to a ColorTagChangeUserOptions value. Its availability
    /// follows its description text.
    /// </summary>
    public class ColorTagTrainingUserOption : NotifyPropertyChangedBase
    {
        private string mDescription;
        private bool mIsCurrentlySelected;
        private bool mIsAvailable;

        public ColorTagTrainingUserOption(ColorTagChangeUserOptions option)
        {
            // OptionValue is fixed at construction and is what selection compares against.
            OptionValue = option;
        }

        public ColorTagChangeUserOptions OptionValue { get; }
        public string Description
        {
            get => mDescription;
            set
            {
                mDescription = value;
                // Availability is derived here, so assigning an empty or null description is how
                // an option is disabled for an item.
                IsAvailable = !string.IsNullOrEmpty(value);
                OnPropertyChanged(nameof(Description));
            }
        }

        public bool IsCurrentlySelected
        {
            get => mIsCurrentlySelected;
            set
            {
                mIsCurrentlySelected = value;
                OnPropertyChanged(nameof(IsCurrentlySelected));
            }
        }

        public bool IsAvailable
        {
            get => mIsAvailable;
            set
            {
                mIsAvailable = value;
                OnPropertyChanged(nameof(IsAvailable));
            }
        }
    }
}
