/*
 * A grid filler for module positions that have no addressable latch; by default it shows its
 * description on a gray background.
 */
using System.Windows.Media;
using Common;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class FxLockerPlaceHolder : NotifyPropertyChangedBase, IFxLockerVmItem
    {
        private Brush mBackgroundBrush;
        private string mDescription;

        public FxLockerPlaceHolder(string description = null, Brush backgroundBrush = null)
        {
            this.Description = description;
            this.BackgroundBrush = backgroundBrush ?? new SolidColorBrush(Colors.Gray);
        }

        public int Address { get; }

        /// <summary>
        /// Plain auto-property, so setting it raises no change notification.
        /// </summary>
        public bool IsSelected { get; set; }

        public Brush BackgroundBrush
        {
            get { return this.mBackgroundBrush; }
            set
            {
                // Frozen as on doors: a frozen brush is read-only and can be shared between items
                // and threads.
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
