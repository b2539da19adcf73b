/*
 * A selectable, addressable door cell in the locker grid. It keeps a fixed address and raises
 * change notifications for selection, description and background, so bound views update as
 * FxLockerVM selects or recolors doors.
 */
using System.Windows.Media;
using Common;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class FxLockerDoor : NotifyPropertyChangedBase, IFxLockerVmItem
    {
        private bool mIsSelected;
        private Brush mBackgroundBrush;
        private string mDescription;

        public FxLockerDoor(int address, string description = null, Brush backgroundBrush = null)
        {
            this.Address = address;
            this.Description = description;
            // White is the default fill; FxLockerVM passes gray for doors that must not be
            // selected.
            this.BackgroundBrush = backgroundBrush ?? new SolidColorBrush(Colors.White);
        }

        public int Address { get; }

        public bool IsSelected
        {
            get { return this.mIsSelected; }
            set
            {
                this.mIsSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }
        public Brush BackgroundBrush
        {
            get { return this.mBackgroundBrush; }
            set
            {
                // Freezing makes the brush read-only and usable from any thread, which lets one
                // brush instance be shared across many doors.
                if (value.CanFreeze)
                {
                    value.Freeze();
                }
                this.mBackgroundBrush = value;
                this.OnPropertyChanged("BackgroundBrush");
            }
        }

        public string Description
        {
            get { return mDescription; }
            set
            {
                this.mDescription = value;
                this.OnPropertyChanged("Description");
            }
        }
    }
}
