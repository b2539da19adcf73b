/*
 * A legend entry that pairs a fixed colored swatch with a name, and whose visibility can be
 * toggled with change notification.
 */
using System.Windows.Media;
using Common;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class LegendItem : NotifyPropertyChangedBase
    {
        private bool mIsHidden;

        public LegendItem(Brush backgroundBrush, string name, bool isHidden = false)
        {
            // Freezing once here makes the brush read-only and shareable across threads and items.
            if (backgroundBrush.CanFreeze)
            {
                backgroundBrush.Freeze();
            }

            this.BackgroundBrush = backgroundBrush;
            this.Name = name;
            this.IsHidden = isHidden;
        }

        public Brush BackgroundBrush { get; }

        public string Name { get; }

        public bool IsHidden
        {
            get { return this.mIsHidden; }
            set
            {
                // Notifies only when the value really changes.
                if (value != this.mIsHidden)
                {
                    this.mIsHidden = value;
                    this.OnPropertyChanged("IsHidden");
                }
            }
        }
    }
}
