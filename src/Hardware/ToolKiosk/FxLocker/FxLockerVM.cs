/*
 * Builds the FX locker grid view model. The constructor turns each module layout record into a
 * frame, door, placeholder or test latch item and sizes the grid from them.
 * ToggleEnableSelectCommand gates SelectDoorCommand, which marks a door and raises
 * DoorSelectedEvent with its address; in single-selection mode it first clears other selections.
 * Addresses listed as not selectable are drawn gray and ignored. SetDoorBackgroundBrush recolors
 * doors by address, ClearAllBackgroundColors resets them to white, and GetBrush builds two-color
 * brushes.
 */
using Common;
using System.Windows.Input;
using ToolControlGUI;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using System.Linq;
using ToolControlGUI.Shared;
using ToolControlSystem.Wcf;
using System.Windows.Media;
using System;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class FxLockerVM : NotifyPropertyChangedBase, System.IDisposable
    {
        /// <summary>
        /// Raised with the door address after a selection, once the door's IsSelected is already
        /// true.
        /// </summary>
        public event Action<int> DoorSelectedEvent;

        private readonly List<int> mNotSelectableAddresses;

        /// <summary>
        /// Starts false, so no door can be selected until ToggleEnableSelectCommand turns selection
        /// on.
        /// </summary>
        private bool mSelectionEnabled;

        public FxLockerVM(IDisplayManagerInfo info, List<FxModuleItem> fxModuleItems, bool createTestMockObjects = false, List<int> notSelectableAddresses = null, List<LegendItem> legendItems = null, int minimumReservedFrameSpace = 0)
        {
            // A null argument becomes an empty list, so later Contains checks need no null test.
            this.mNotSelectableAddresses = notSelectableAddresses ?? new List<int>(0);
            this.Legend = legendItems;

            // Enabled only while SelectionEnabled is true. The command parameter must be the
            // FxLockerDoor being selected.
            this.SelectDoorCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.FxLockerVMSelectDoor)
            {
                CanExecuteDelegate = (x) => this.SelectionEnabled,
                ExecuteDelegate = (x) => this.SelectDoorCommandExecute((FxLockerDoor)x)
            };

            this.ToggleEnableSelectCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.FxLockerVMToggleEnableSelect)
            {
                CanExecuteDelegate = (x) => true,
                ExecuteDelegate = (x) => this.ToggleEnableSelectCommandExecute()
            };

            this.ClearSelectedCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.FxLockerVMClearSelected)
            {
                CanExecuteDelegate = (x) => true,
                ExecuteDelegate = (x) => this.ClearSelectedCommandExecute()
            };

            List<FxLockerItemVM> items = new List<FxLockerItemVM>();
            if (fxModuleItems != null)
            {
                // The grid height is fixed at 24 rows whenever a layout is given.
                this.Rows = 24;
                // Width is the furthest right edge of any item or four times the reserved frame
                // space, whichever is larger. For example, items ending at 8 and 12 with
                // minimumReservedFrameSpace 2 give max(12, 8) = 12. DefaultIfEmpty makes an empty
                // list yield 0 instead of throwing.
                this.Columns = Math.Max(fxModuleItems.Select(i => i.X + i.Width).DefaultIfEmpty(0).Max(), minimumReservedFrameSpace * 4);

                // One white and one gray brush are shared by all doors; the door setter freezes
                // them, which makes the sharing possible.
                SolidColorBrush white = new SolidColorBrush(Colors.White);
                SolidColorBrush gray = new SolidColorBrush(Colors.Gray);
                foreach (FxModuleItem moduleItem in fxModuleItems)
                {
                    IFxLockerVmItem item;
                    if (moduleItem.ItemType == FxModuleItemTypes.LockerFrame)
                    {
                        item = new FxLockerBorderItem();
                    }
                    else if (moduleItem.ItemType.HasAddressableLatch())
                    {
                        if (createTestMockObjects)
                        {
                            item = new LatchMock(info) { Address = moduleItem.Address };
                        }
                        else
                        {
                            // Addresses listed as not selectable get the gray fill, so the view
                            // shows them as unavailable.
                            item = new FxLockerDoor(moduleItem.Address, backgroundBrush: this.mNotSelectableAddresses.Contains(moduleItem.Address) ? gray : white);
                        }
                    }
                    else
                    {
                        item = new FxLockerPlaceHolder();
                    }

                    item.Description = moduleItem.ItemType.Description();
                    items.Add(new FxLockerItemVM(moduleItem, item));
                }
            }
            else
            {
                this.Rows = 0;
                this.Columns = 0;
            }

            // The collection is created on the UI thread because the views bound to it belong to
            // that thread.
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(()=> this.Items = new ToolControlSystem.ObservableCollectionRange<FxLockerItemVM>(items));

            // Rows and Columns have plain setters, so their change notifications are raised by
            // hand once the layout is known.
            this.OnPropertyChanged("Rows");
            this.OnPropertyChanged("Columns");
        }

        public ToolControlSystem.ObservableCollectionRange<FxLockerItemVM> Items { get; set; }

        public List<LegendItem> Legend { get; }

        public int Rows { get; set; }
        
        public int Columns { get; set; }

        public ICommand SelectDoorCommand { get; }

        public ICommand ToggleEnableSelectCommand { get; }

        public ICommand ClearSelectedCommand { get; }

        /// <summary>
        /// True by default. When false, selections accumulate until they are cleared.
        /// </summary>
        public bool IsSingleSelectionMode { get; set; } = true;

        public void Dispose()
        {
        }

        private void SelectDoorCommandExecute(FxLockerDoor selected)
        {
            // Not-selectable doors are ignored silently: the selection does not change and no
            // event is raised.
            if (this.mNotSelectableAddresses.Contains(selected.Address))
            {
                return;
            }
            
            if (this.IsSingleSelectionMode)
            {
                // Clearing happens before marking, so the new door stays the only one selected.
                this.ClearSelectedCommandExecute();
            }

            selected.IsSelected = true;

            this.DoorSelectedEvent?.Invoke(selected.Address);
        }

        public bool SelectionEnabled
        {
            get { return this.mSelectionEnabled; }
            set
            {
                this.mSelectionEnabled = value;
                this.OnPropertyChanged("SelectionEnabled");
            }
        }

        private void ToggleEnableSelectCommandExecute()
        {
            // Turning selection off also clears every selection, so no door stays marked while
            // selection is disabled.
            this.SelectionEnabled = !this.SelectionEnabled;
            if (!this.SelectionEnabled)
            {
                this.ClearSelectedCommandExecute();
            }
        }

        private void ClearSelectedCommandExecute()
        {
            // Items whose wrapped item is null count as unselected. Only selected items are
            // written, which avoids needless notifications.
            foreach (FxLockerItemVM item in this.Items)
            {
                if (item.WrappedItem?.IsSelected ?? false)
                {
                    item.WrappedItem.IsSelected = false;
                }
            }
        }

        public void SetDoorBackgroundBrush(int address, System.Windows.Media.Brush brush)
        {
            // Only the first item with this address is used. An unknown address, or an item that
            // is not an FxLockerDoor, leaves everything unchanged.
            FxLockerItemVM wrapper = this.Items.FirstOrDefault(item => item.Address == address);
            if (wrapper?.WrappedItem is FxLockerDoor wrappedItem)
            {
                if (wrappedItem != null)
                {
                    wrappedItem.BackgroundBrush = brush;
                }
            }
        }

        public void ClearAllBackgroundColors()
        {
            var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            foreach (FxLockerItemVM x in this.Items)
            {
                // Frame items carry the frame address and are skipped.
                if (x.Addressable)
                {
                    if (x.WrappedItem != null)
                    {
                        this.SetDoorBackgroundBrush(x.WrappedItem.Address, b);
                    }
                }
            }
        }

        /// <summary>
        /// Makes a brush that shows two colors as diagonal stripes. Doubled stops at 0.5 give a
        /// hard edge with no blending. Absolute mapping ties the stripe size to the 10x10 unit
        /// vector instead of the element's size, and Reflect repeats the pattern beyond that
        /// vector.
        /// </summary>
        public static System.Windows.Media.Brush GetBrush((Color Left, Color Right) colorPair)
        {
            var gradientBrush = new LinearGradientBrush(new GradientStopCollection()
                                                        {
                                                            new GradientStop(colorPair.Left, 0),
                                                            new GradientStop(colorPair.Left, .5),
                                                            new GradientStop(colorPair.Right, .5),
                                                            new GradientStop(colorPair.Right, 1)
                                                        },
                new System.Windows.Point(0, 0),
                new System.Windows.Point(10, 10))
            {
                MappingMode = BrushMappingMode.Absolute,
                SpreadMethod = GradientSpreadMethod.Reflect
            };

            gradientBrush.Freeze();

            return gradientBrush;
        }
    }
}
