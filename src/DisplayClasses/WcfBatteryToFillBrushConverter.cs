/*
 * Turns a WcfBattery into a frozen top-to-bottom gradient brush that fills the bottom of the area
 * in proportion to charge, shading from red at empty through yellow at half to green at full. A
 * missing or not-present battery gives a plain white brush. ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ToolControlGUI.WpfResources.Converters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.DisplayClasses
{
    public class WcfBatteryToFillBrushConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding to use its fallback instead of a brush.
            if (ConverterUtils.ValueHasBadBinding(value) || value == null)
                return DependencyProperty.UnsetValue;

            // Throws InvalidCastException if the bound value is not a WcfBattery.
            var battery = (WcfBattery)value;

            var brush = new LinearGradientBrush()
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };


            if (battery == null || battery.BatteryState == BatteryState.NotPresent)
            {
                brush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            }
            else
            {
                //calculate fill color based on capacity percentage charge
                var capacity = ((battery.ChargeCapacity == 0) ? 0.0 : (double)battery.ChargeLevel / (double)battery.ChargeCapacity);
                // Example: ChargeLevel 25 of ChargeCapacity 100 gives capacity 0.25, needed 0.75,
                // div 0.75, red 1.0 and blue about 0.33. Dividing by the larger share keeps one
                // channel at full strength.
                var needed = 1.0 - capacity;
                var div = Math.Max(capacity, needed);
                var red = needed / div;
                var blue = capacity / div;

                brush.GradientStops.Add(new GradientStop(Colors.LightGray, 0.0));
                // Two stops at the same offset 1 - capacity make a hard edge: gray above it, the
                // charge colour below it down to offset 1.
                brush.GradientStops.Add(new GradientStop(Colors.LightGray, 1 - capacity));
                // The value named blue goes into the green channel, and the blue channel is 0, so
                // full charge gives pure green.
                brush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255), (byte)(255 * red), (byte)(255 * blue), (byte)0), 1 - capacity));
            }
            // Freezing makes the brush immutable, so it can be used from any thread.
            brush.Freeze();
            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
