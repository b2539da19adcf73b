/*
 * Drives a touch-screen editor that lays out a tool-return locker. The user picks a row height,
 * then adds components that fill a 4-wide, 24-high frame left to right and top to bottom, with up
 * to three frames side by side. InsertCoord, mCurrentFrameColumnOffset, mCurrentRowRackHeight and
 * mCurrentLatchAddress are a shared cursor: the select, remove and can-execute methods all read or
 * move it, and removal undoes placements last-in, first-out. Activate switches the device into
 * configuration mode and asks for confirmation. Finish is allowed once every frame is full; it
 * checks the latch count, asks for the tracking-bag compartment, saves and uploads the layout, and
 * then hands the items to latch assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using Newtonsoft.Json;
using ToolControlDatabase.ChangeLogging;
using static ToolControlDevice.Events;
using ToolControlDevice.Hardware.ToolKiosk.FxLocker;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.FileManagement;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlGUI.Shared.SelectorLists;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.Configuration
{
    public class FxConfigurationSelectVM : AbstractStandardDeviceOverlayVM
    {
        /// <summary>
        /// Upper limit on Frame items in LockerVM.Items, checked in NewComponentObeysSpecialRules
        /// before another frame may be added.
        /// </summary>
        private const int MAX_FRAMES_ALLOWED = 3;
        /// <summary>
        /// Row height, in rack units, that is selected automatically for the slot placed right
        /// after a DropChute, when it still fits in the frame.
        /// </summary>
        private const int DEFAULT_DROP_CHUTE_ACCESS_SLOT_HEIGHT = 12;
        private readonly IDeviceInfo mDeviceInfo;
        private readonly Action<object> mCallback;
        private readonly ToolReturnHardware mToolReturnHardware;
        /// <summary>
        /// Column where the frame now being filled starts. It advances by mCurrentFrameWidth when a
        /// frame's last row is filled and steps back when a removal crosses into the previous
        /// frame.
        /// </summary>
        private int mCurrentFrameColumnOffset;
        /// <summary>
        /// Next latch address to hand out, starting at 1. It is incremented on each latch placement
        /// and decremented on each latch removal, so addresses stay contiguous only because removal
        /// always takes the last item.
        /// </summary>
        private int mCurrentLatchAddress = 1;
        /// <summary>
        /// True while the last placed item is a DropChute. In that state DropChuteRetrieve is the
        /// only component allowed, and it is refused at all other times.
        /// </summary>
        private bool mPlacingDropChuteRetrieve;
        private readonly int mCurrentFrameWidth;
        private readonly int mCurrentFrameHeight;

        /// <summary>
        /// Grid cell where the next component goes. It must stay a field: compound assignments such
        /// as InsertCoord.Column += width change the tuple in place, which a property returning a
        /// copy would not allow.
        /// </summary>
        public (int Column, int Row) InsertCoord;
        private int mCurrentRowRackHeight;
        private int mCurrentRowHeightInches;

        /// <summary>
        /// Returns FeatureDisabled when the hardware, its layer or its door control interface is
        /// missing, so the editor is only offered when doors can be driven.
        /// </summary>
        public static ConditionInfo PreConditionCheck(ToolReturnHardware toolReturnHardware)
        {
            if (toolReturnHardware?.HardwareLayer?.DoorControlInterface == null)
            {
                return new ConditionInfo(ConditionCodes.FeatureDisabled, ConditionLocations.FxConfigurationSelectVM_0001);
            }

            return new ConditionInfo(ConditionCodes.Good, ConditionLocations.FxConfigurationSelectVM_0001);
        }

        public FxConfigurationSelectVM(IDeviceInfo deviceInfo, ToolReturnHardware toolReturnHardware, Action<object> callback)
            : base(GUIStrings.ToolReturnDoorConfiguration, deviceInfo)
        {
            mDeviceInfo = deviceInfo;
            mCallback = callback;
            mToolReturnHardware = toolReturnHardware;

            #region Standard drawer heights

            // IMPORTANT: Need common groups to be at the top above | 4 | 12 | so they are the default auto-selected height when returned to.  
            var availableRackHeights = new List<int>
            {
                2,
                4,
                DEFAULT_DROP_CHUTE_ACCESS_SLOT_HEIGHT
            };

            // 24 rack units equals the full frame height, so this option fills a whole frame in
            // one row.
            availableRackHeights.Add(24);

            RowHeightsInches = new List<SelectableScreenObject>(availableRackHeights.Count);

            foreach (var height in availableRackHeights)
            {
                // Id holds rack units and the label shows inches at three inches per unit; for
                // example, 4 becomes 12" and 24 becomes 72". UpdateUiSelectedRowHeight matches
                // selections on this Id.
                RowHeightsInches.Add(new SelectableScreenObject(new NameId(height, $"{height * 3}\"")));
            }

            // Sentinel larger than any frame height. Until a real height is picked, every
            // height-dependent component fails ComponentFitsInAvailableHeight, and no entry in
            // RowHeightsInches matches, so none is shown selected.
            mCurrentRowRackHeight = 1000; 

            #endregion

            InsertCoord = (0, 0);
           
            var availableComponents = new List<FxModuleItem>
            {
                new FxModuleItem(FxModuleItemTypes.Frame, 0, 0, 4, 24)
            };

            // Frame size is taken from the single frame definition (width 4, height 24) and then
            // fixed for every later frame.
            mCurrentFrameHeight = availableComponents[0].Height;
            mCurrentFrameWidth = availableComponents[0].Width;

            // The locker view is built from the component list and receives MAX_FRAMES_ALLOWED.
            LockerVM = new FxLockerVM(mDeviceInfo, availableComponents, false, null, null, MAX_FRAMES_ALLOWED);

            #region Command Support

            // Command parameters are cast directly to int or SelectableComponents, so the view
            // must bind values of exactly those types.
            SelectRowHeightCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.FxConfigurationSelectVM_0003)
            {
                CanExecuteDelegate = x => SelectRowHeightCommandCanExecute((int)x),
                ExecuteDelegate = x => SelectRowHeightCommandExecute((int)x)
            };

            SelectComponentCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.FxConfigurationSelectVM_0004)
            {
                CanExecuteDelegate = x => SelectComponentCommandCanExecute((SelectableComponents)x),
                ExecuteDelegate = x => SelectComponentCommandExecute((SelectableComponents)x)
            };

            RemoveComponentCommand = new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.FxConfigurationSelectVM_0005)
            {
                CanExecuteDelegate = x => RemoveComponentCommandCanExecute(),
                ExecuteDelegate = x => RemoveComponentCommandExecute()
            };

            #endregion

            _ = JsonConvert.DefaultSettings;
        }

        #region Activate

        /// <summary>
        /// Device mode is switched to Configuration before the overlay activates. The warning
        /// dialog that follows decides whether the session continues or finishes at once.
        /// </summary>
        public override void Activate()
        {
            mDeviceInfo
                .EventManager
                .GetEvent<ChangeDeviceOperatingModeEvent>()
                .Publish(DeviceOperatingModes.Configuration);

            base.Activate();

            var msg =
                GUIStrings.ToolReturnDoorConfiguration + "\n" +
                GUIStrings.Warning + "\n" +
                GUIStrings.OnlyProceedWithTechSupport + "\n" +
                GUIStrings.ImproperUseWillAffectSystemOperation;

            new DialogOverlayVM(msg, mDeviceInfo, OnPromptUserToConfirmProcessStartResponse,
                    cancelButtonLabel: GUIStrings.Cancel,
                    okButtonLabel: GUIStrings.Continue).Launch();
        }

        /// <summary>
        /// Declining ends the session through OnFinished, which restores Normal mode. Only a
        /// confirmed start writes the Started configuration log entry.
        /// </summary>
        private void OnPromptUserToConfirmProcessStartResponse(bool confirmed)
        {
            Log.Write($"User response to confirm process start: {confirmed}");

            if (confirmed == false)
            {
                OnFinished();
                return;
            }

            mDeviceInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Started(mDeviceInfo.EventInfo, GUIStrings.ToolReturnDoorConfiguration));
        }

        /// <summary>
        /// Restores Normal operating mode, closes through the base class and then invokes the
        /// caller's callback with null. StartHardwareLatchAssignment also reaches this path after a
        /// successful save.
        /// </summary>
        protected override void OnFinished()
        {
            mDeviceInfo
                .EventManager
                .GetEvent<ChangeDeviceOperatingModeEvent>()
                .Publish(DeviceOperatingModes.Normal);

            base.OnFinished();
            mCallback?.Invoke(null);
        }

        #endregion

        public FxLockerVM LockerVM { get; }

        public List<SelectableScreenObject> RowHeightsInches { get; }

        public bool PlacingDropChuteRetrieve
        {
            get => mPlacingDropChuteRetrieve;
            set
            {
                mPlacingDropChuteRetrieve = value;
                OnPropertyChanged();
            }
        }

        #region SelectRowHeight

        public ICommand SelectRowHeightCommand { get; }

        /// <summary>
        /// A row height can only be changed at the start of a row and only if it fits below the
        /// cursor. For example, at row 20 of a 24-high frame, height 4 is allowed but 12 is not.
        /// </summary>
        private bool SelectRowHeightCommandCanExecute(int rowRackHeight)
        {
            if (InsertCoord.Column != mCurrentFrameColumnOffset)
            {
                return false;
            }

            if (rowRackHeight + InsertCoord.Row > mCurrentFrameHeight)
            {
                return false;
            }

            return true;
        }

        private void SelectRowHeightCommandExecute(int rowRackHeight)
        {
            // The height is stored without re-checking CanExecute. Internal callers rely on this
            // to set sentinel or restored heights.
            mCurrentRowRackHeight = rowRackHeight;
            UpdateUiSelectedRowHeight(mCurrentRowRackHeight);
        }

        /// <summary>
        /// Clears every selection, then marks the entry whose Id equals the height. A height such
        /// as 1000 matches nothing and leaves all entries unselected.
        /// </summary>
        private void UpdateUiSelectedRowHeight(int rowRackHeight)
        {
            RowHeightsInches.ForEach(r =>
            {
                r.IsSelected = false;
            });

            var selectedHeightRow = RowHeightsInches.FirstOrDefault(r => r.Id == rowRackHeight);
            if (selectedHeightRow != null)
            {
                selectedHeightRow.IsSelected = true;
            }
        }

        #endregion

        #region SelectComponent

        public ICommand SelectComponentCommand { get; }

        private bool SelectComponentCommandCanExecute(SelectableComponents component)
        {
            return ComponentFitsInAvailableHeight(component) && ComponentFitsInAvailableWidth(component) && NewComponentObeysSpecialRules(component);
        }

        /// <summary>
        /// Sequencing rules on top of the fit checks: a pending DropChuteRetrieve blocks everything
        /// else, a DropChute may appear only once, and Frames are allowed only when every frame is
        /// full and fewer than three exist. Every non-frame component is refused while all frames
        /// are full.
        /// </summary>
        private bool NewComponentObeysSpecialRules(SelectableComponents component)
        {
            var allColumnsAreFull = AllFramesAreFull();
            // True on exactly one side means a mismatch: either a retrieve slot is owed and
            // another component was chosen, or a retrieve was chosen when no DropChute precedes
            // it.
            if (mPlacingDropChuteRetrieve != (component == SelectableComponents.DropChuteRetrieve))
            {
                return false;
            }

            if (component == SelectableComponents.DropChute && LockerVM.Items.Any(i => i.ItemType == FxModuleItemTypes.DropChute))
            {
                return false;
            }

            if (component == SelectableComponents.Frame && (LockerVM.Items.Count(i => i.ItemType == FxModuleItemTypes.Frame) >= MAX_FRAMES_ALLOWED || !allColumnsAreFull))
            {
                return false;
            }

            if (component != SelectableComponents.Frame && allColumnsAreFull)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts frames as full when the cursor sits at row 0 of the column just past the last
        /// frame. For example, with one frame and the cursor at (4, 0) after its last row, 4 == 1 *
        /// 4 gives true.
        /// </summary>
        private bool AllFramesAreFull()
        {
            var row = InsertCoord.Row;
            var col = InsertCoord.Column;
            var framesPlaced = LockerVM.Items.Count(i => i.ItemType == FxModuleItemTypes.Frame);
            var colIsAtMax = col == framesPlaced * mCurrentFrameWidth;

            return (row == 0) && colIsAtMax;
        }

        private bool ComponentFitsInAvailableWidth(SelectableComponents component)
        {
            var width = GetComponentRackSpaceWidth(component);

            var actualColumn = InsertCoord.Column;
            // Converts the absolute column to a column inside the current frame. With offset 4 and
            // column 6, localColumn is 2, so a width-2 item fits (2 + 2 <= 4) but a width-3 item
            // does not.
            var localColumn = actualColumn - mCurrentFrameColumnOffset;

            return localColumn + width <= mCurrentFrameWidth;
        }

        private bool ComponentFitsInAvailableHeight(SelectableComponents component)
        {
            var height = GetComponentRackSpaceHeight(component);

            // The extra 2 units apply only to this fit test; the placed DropChute still records
            // height 6, so at least 8 free rows are needed for a 6-row item.
            if (component == SelectableComponents.DropChute)
            {
                // add extra height to account for the dead space where the DropChute cannot be accessed
                height += 2;
            }

            return height + InsertCoord.Row <= mCurrentFrameHeight;
        }

        /// <summary>
        /// Width in frame columns. Any SelectableComponents value not listed throws, which also
        /// makes the can-execute check throw for it.
        /// </summary>
        private int GetComponentRackSpaceWidth(SelectableComponents component)
        {
            switch (component)
            {
                case SelectableComponents.Door6:
                case SelectableComponents.Other6:
                    return 1;
                case SelectableComponents.Door12:
                case SelectableComponents.Other12:
                    return 2;
                case SelectableComponents.Door18:
                case SelectableComponents.Other18:
                    return 3;
                case SelectableComponents.Door24:
                case SelectableComponents.Other24:
                case SelectableComponents.DropChute:
                case SelectableComponents.DropChuteRetrieve:
                case SelectableComponents.Frame:
                    return 4;
                default:
                    throw new NotImplementedException(component.ToString());
            }
        }

        private int GetComponentRackSpaceHeight(SelectableComponents component)
        {
            switch (component)
            {
                case SelectableComponents.Door6:
                case SelectableComponents.Door12:
                case SelectableComponents.Door18:
                case SelectableComponents.Door24:
                case SelectableComponents.Other6:
                case SelectableComponents.Other12:
                case SelectableComponents.Other18:
                case SelectableComponents.Other24:
                case SelectableComponents.DropChuteRetrieve:
                    // These components take whatever row height is selected, so with the 1000
                    // sentinel none of them fit.
                    return mCurrentRowRackHeight;
                case SelectableComponents.DropChute:
                    return 6;
                case SelectableComponents.Frame:
                    return 24;
                default:
                    throw new NotImplementedException(component.ToString());
            }
        }

        /// <summary>
        /// Called after every placement or removal with the type of the item now last. This keeps
        /// PlacingDropChuteRetrieve and the selected row height consistent with that item.
        /// </summary>
        private void SpecialHandlingForLastPlacedComponent(FxModuleItemTypes itemType)
        {
            // Update indicator for determining what inches go into the DropChute vs DropChuteRetrieval row heights
            PlacingDropChuteRetrieve = itemType == FxModuleItemTypes.DropChute;

            // After a DropChute, 12 units are preselected for the retrieve slot if they fit. If
            // not, the previous height stays, and the user must pick one that fits.
            if (PlacingDropChuteRetrieve)
            {
                // default when switching 
                if (SelectRowHeightCommandCanExecute(DEFAULT_DROP_CHUTE_ACCESS_SLOT_HEIGHT))
                {
                    SelectRowHeightCommandExecute(DEFAULT_DROP_CHUTE_ACCESS_SLOT_HEIGHT);
                }
            }
            else if (itemType == FxModuleItemTypes.Frame)
            {
                // A new frame starts with no height selected; the 1000 sentinel forces the user to
                // choose a height before placing anything.
                SelectRowHeightCommandExecute(1000);
            }
        }

        /// <summary>
        /// Adds one component at InsertCoord and advances the cursor. Width and height come from
        /// the same tables the can-execute checks use, so a placement that passed them stays inside
        /// the frame.
        /// </summary>
        private void SelectComponentCommandExecute(SelectableComponents component)
        {
            var width = GetComponentRackSpaceWidth(component);
            var height = GetComponentRackSpaceHeight(component);
            FxModuleItemTypes itemType;

            switch (component)
            {
                case SelectableComponents.Door6:
                case SelectableComponents.Door12:
                case SelectableComponents.Door18:
                case SelectableComponents.Door24:
                    itemType = FxModuleItemTypes.Door;
                    break;
                case SelectableComponents.Other6:
                case SelectableComponents.Other12:
                case SelectableComponents.Other18:
                case SelectableComponents.Other24:
                    itemType = FxModuleItemTypes.Other;
                    break;
                case SelectableComponents.DropChute:
                    itemType = FxModuleItemTypes.DropChute;
                    break;
                case SelectableComponents.DropChuteRetrieve:
                    itemType = FxModuleItemTypes.DropChuteRetrieve;
                    break;
                case SelectableComponents.Frame:
                    itemType = FxModuleItemTypes.Frame;
                    break;
                default:
                    throw new NotImplementedException();
            }

            IFxLockerVmItem fxLockerVmItem = null;
            int address;

            if (itemType.HasAddressableLatch())
            {
                // Post-increment: the item gets the current address, and the counter moves to the
                // next free one.
                address = mCurrentLatchAddress++;

                fxLockerVmItem = new FxLockerDoor(address, itemType.Description());
            }
            else
            {
                // Items without an addressable latch are stored with address -1.
                address = -1;

                if (itemType == FxModuleItemTypes.Frame)
                {
                    fxLockerVmItem = new FxLockerBorderItem();

                }
                else
                {
                    fxLockerVmItem = new FxLockerPlaceHolder(itemType.Description());
                }
            }

            // Geometry is recorded in absolute grid coordinates. RemoveComponentCommandExecute
            // later reads X and Y back to restore the cursor.
            var lockerVmItem = new FxLockerItemVM(new FxModuleItem(itemType, InsertCoord.Column, InsertCoord.Row, width, height, address), fxLockerVmItem);

            LockerVM.Items.Add(lockerVmItem);

            // Frames do not move the cursor; placing one only raises the frame count that
            // AllFramesAreFull compares against.
            if (itemType != FxModuleItemTypes.Frame)
            {
                InsertCoord.Column += width;

                // When the row reaches the frame's right edge, the cursor wraps to the frame's
                // first column and moves down by the last item's height. Example: offset 0, two
                // width-2 items at height 4 leave the cursor at (0, 4).
                if (InsertCoord.Column - mCurrentFrameColumnOffset == mCurrentFrameWidth)
                {
                    InsertCoord.Column = mCurrentFrameColumnOffset;
                    InsertCoord.Row += height;
                }

                // When the frame is filled to exactly its height, the cursor and offset jump to
                // the next frame's top-left, for example (0, 24) becomes (4, 0), which makes
                // AllFramesAreFull true.
                if (InsertCoord.Row == mCurrentFrameHeight)
                {
                    InsertCoord.Column += mCurrentFrameWidth;
                    mCurrentFrameColumnOffset += mCurrentFrameWidth;

                    InsertCoord.Row = 0;
                }
            }

            // This runs before the auto-deselect check below, so a default height chosen here is
            // the one that check tests.
            SpecialHandlingForLastPlacedComponent(itemType);

            // Auto-deselect the row height when it can be used for nothing else.  
            if (InsertCoord.Column == mCurrentFrameColumnOffset && !SelectRowHeightCommandCanExecute(mCurrentRowRackHeight))
            {
                RowHeightsInches.ForEach(r => r.IsSelected = false);
            }
        }

        #endregion

        #region RemoveComponent

        public ICommand RemoveComponentCommand { get; }

        /// <summary>
        /// At least one item always remains, so removal can never empty the list.
        /// </summary>
        private bool RemoveComponentCommandCanExecute()
        {
            return LockerVM.Items.Count > 1;
        }

        private void RemoveComponentCommandExecute()
        {
            var item = LockerVM.Items.Last();
            LockerVM.Items.RemoveAt(LockerVM.Items.Count - 1);
            var newItem = LockerVM.Items.LastOrDefault();

            // Removing a component puts the cursor back where it started. If that column lies
            // before the current frame offset, the removal undid a frame rollover, and the offset
            // steps back one frame (for example, offset 4 and item X 2 give offset 0). Removing a
            // Frame leaves the cursor alone, since placing one never moved it.
            if (item.ItemType != FxModuleItemTypes.Frame)
            {
                InsertCoord.Column = item.X;
                InsertCoord.Row = item.Y;

                if (InsertCoord.Column < mCurrentFrameColumnOffset)
                {
                    mCurrentFrameColumnOffset -= mCurrentFrameWidth;
                }
            }

            // Undoes the post-increment from placement; this is correct only because the removed
            // item is the most recently added one.
            if (item.ItemType.HasAddressableLatch())
            {
                mCurrentLatchAddress--;
            }

            // Restores the height of the new last item, or the 1000 sentinel when none is left. No
            // fit check is made here, so a Frame's 24 selects the full-height option.
            var itemRowHeight = newItem?.Height ?? 1000;
            SelectRowHeightCommandExecute(itemRowHeight);

            // Empty stands for no remaining item, which clears PlacingDropChuteRetrieve.
            var lastItemType = newItem?.ItemType ?? FxModuleItemTypes.Empty;
            SpecialHandlingForLastPlacedComponent(lastItemType);
        }

        #endregion

        public int CurrentRowHeightInches
        {
            get => mCurrentRowHeightInches;
            set
            {
                mCurrentRowHeightInches = value;
                OnPropertyChanged();
            }
        }

        #region Finish

        /// <summary>
        /// Finish is enabled only when the cursor sits at the top of the column past the last
        /// frame, meaning every placed frame is completely filled.
        /// </summary>
        protected override bool FinishCommandCanExecute()
        {
            return AllFramesAreFull();
        }

        /// <summary>
        /// Validation and the follow-on steps run through the background task handler, so an
        /// exception thrown by ValidateRules is passed to that handler rather than to the caller.
        /// </summary>
        protected override void FinishCommandExecute()
        {
            ToolControlGUI.ThreadHelper.BackgroundTaskWithDisplayHandler(
                ConditionLocations.FxConfigurationSelectVM_0006,
                mDeviceInfo, ValidateRules);
        }

        #endregion

        #region Cancel

        /// <summary>
        /// Writes the Canceled log entry before base cancel handling.
        /// </summary>
        protected override void CancelCommandExecute()
        {
            mDeviceInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Canceled(mDeviceInfo.EventInfo, GUIStrings.ToolReturnDoorConfiguration));
            base.CancelCommandExecute();
        }

        #endregion

        private void ValidateRules()
        {
            // mCurrentLatchAddress is the next free address, so a value above 127 means more than
            // 126 latches were assigned, and the layout is rejected before any prompt.
            if (mCurrentLatchAddress > 127)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.Generic, ConditionLocations.FxConfigurationSelectVM_0008,
                    $"Addressable latches {mCurrentLatchAddress} exceeds max number ({126})"));
            }

            SelectBagTagCompartment();
        }

        /// <summary>
        /// Addresses of items that cannot be bag-tag candidates are sent to the picker as taken,
        /// along with the full module layout. The picker's answer returns through
        /// AssignSelectedBagTagCompartment.
        /// </summary>
        private void SelectBagTagCompartment()
        {
            ToolControlGUI.ThreadHelper.BackgroundTaskWithDisplayHandler(
                ConditionLocations.FxConfigurationSelectVM_0009,
                mDeviceInfo, () =>
                {
                    Common.Log.Write("Prompting user to select bag tag compartment");

                    // collect a list of the addresses already taken
                    var takenAddresses = LockerVM.Items.Where(item => !item.ItemType.IsBagTagCandidate()).Select(item => item.Address).ToList();

                    var prompt = new FxDoorPickerVM(mDeviceInfo, AssignSelectedBagTagCompartment,
                        GUIStrings.Select + ": " + GUIStrings.TrackingBags, speakUserInstructions: false, takenAddresses,
                        LockerVM.Items.Select(i => i.ModuleItem).ToList());
                    prompt.Launch();
                });
        }

        /// <summary>
        /// The chosen item is retyped as TrackingBags, keeping its position, size and address.
        /// Saving happens only on this path, so cancelling the picker, or picking an address that
        /// matches no item, leaves nothing saved and this overlay open.
        /// </summary>
        private void AssignSelectedBagTagCompartment(int? selectedDoorAddress)
        {
            ToolControlGUI.ThreadHelper.BackgroundTaskWithDisplayHandler(
                    ConditionLocations.FxConfigurationSelectVM_0010,
                    mDeviceInfo,
                    () =>
                    {

                        // selected address is null if the user hits cancel
                        Common.Log.Write($"selected door address: {selectedDoorAddress}");

                        if (selectedDoorAddress.HasValue)
                        {
                            // set the other item type to trackingBag
                            var item = LockerVM.Items.FirstOrDefault(i => i.Address == selectedDoorAddress.Value);
                            if (item != null)
                            {
                                var oldItem = item.ModuleItem;
                                item.ModuleItem = new FxModuleItem(FxModuleItemTypes.TrackingBags, oldItem.X, oldItem.Y, oldItem.Width, oldItem.Height, oldItem.Address);

                                SaveResults();
                            }
                        }
                    });
        }

        /// <summary>
        /// Persists the finished layout: it updates the in-memory device parameters, writes a
        /// preferences file, requests its upload, logs completion and then moves on to latch
        /// assignment.
        /// </summary>
        private void SaveResults()
        {
            // The first save on a device creates the setup with a default CbiIpAddress; later
            // saves keep the existing one.
            if (mDeviceInfo.DeviceParameters.ToolReturnSetup == null)
            {
                mDeviceInfo.DeviceParameters.ToolReturnSetup = new FxSetupInfo
                {
                    CbiIpAddress = "192.168.255.3",
                };
            }

            // A fresh list of the current module items replaces any earlier layout in the device
            // parameters.
            mDeviceInfo.DeviceParameters.ToolReturnSetup.ModuleItems = LockerVM.Items.Select(vm => vm.ModuleItem).ToList();

            mDeviceInfo
                .EventManager
                .GetEvent<SimulatorDrawerTrainingInfoEvent>()
                .Publish(DrawerSignatureCollectionModes.AllCollectAlways);

            // The preferences file gets its own FxSetupInfo, carrying the same module items and
            // the CbiIpAddress now in the device parameters.
            var preferences = new ToolKioskPreferences(
                mDeviceInfo.Device.SerialNumber,
                new FxSetupInfo
                {
                    ModuleItems = LockerVM.Items.Select(vm => vm.ModuleItem).ToList(),
                    CbiIpAddress = mDeviceInfo.DeviceParameters.ToolReturnSetup.CbiIpAddress
                });

            preferences.WriteToFile();



            // DownloadFromService is false, so this request sends the locally written preferences
            // file rather than fetching one.
            var fileTransferRequest = new WcfFileTransferRequest
            {
                Type = FileTypes.ToolKioskPreferences,
                SerialNumber = mDeviceInfo.Device.SerialNumber,
                DownloadFromService = false
            };

            new FileTransferGuiRequester(fileTransferRequest, mDeviceInfo.DeviceLocation.Id)
                .ManageUpdate(new LogInfo(mDeviceInfo.DbConnectionString), mDeviceInfo.EventManager, false);

            mDeviceInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Completed(mDeviceInfo.EventInfo, GUIStrings.ToolReturnDoorConfiguration));

            // Completion is logged before the latch assigner opens, so the configuration counts as
            // saved even if latch assignment is abandoned.
            StartHardwareLatchAssignment();
        }

        private void StartHardwareLatchAssignment()
        {
            // Closing this overlay first also restores Normal mode and invokes the callback before
            // the latch assigner is launched.
            OnFinished(); // need to close previous page for this to work..

            // The latch assigner works from the final layout, including the item retyped as
            // TrackingBags.
            new FxLatchAssignerVM(mDeviceInfo, LockerVM.Items.Select(vm => vm.ModuleItem).ToList(), mToolReturnHardware, null).Launch();
        }
    }
}
