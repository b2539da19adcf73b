/*
 * Converts a LED state into a brush for one-way binding. Each color family maps to one brush
 * whether solid or blinking, and NoChange shows blue. Anything unknown or badly bound yields
 * DependencyProperty.UnsetValue, so the binding falls back to its default.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ToolControlGUI.WpfResources.Converters;
using ToolControlDevice.Hardware.CommandsDralaNix;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class LedStateDralaNixToColorConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (ConverterUtils.ValueHasBadBinding(value))
            {
                return DependencyProperty.UnsetValue;
            }

            // Checked before the cast, since unboxing null into the enum would throw.
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            LedStatesDralaNix ledState = (LedStatesDralaNix)value;
            switch (ledState)
            {
                case LedStatesDralaNix.Off:
                    // The shared Brushes instances are frozen; Clone returns a separate,
                    // modifiable copy on each call.
                    return Brushes.Gray.Clone();

                case LedStatesDralaNix.AmberSolid:
                // Blink rates are not shown, only the color.
                case LedStatesDralaNix.AmberFastBlink:
                case LedStatesDralaNix.AmberSlowBlink:
                    return Brushes.Orange.Clone();

                case LedStatesDralaNix.GreenSolid:
                case LedStatesDralaNix.GreenFastBlink:
                case LedStatesDralaNix.GreenSlowBlink:
                    return Brushes.Green.Clone();

                case LedStatesDralaNix.RedSolid:
                case LedStatesDralaNix.RedFastBlink:
                case LedStatesDralaNix.RedSlowBlink:
                    return Brushes.Red.Clone();

                case LedStatesDralaNix.NoChange:
                    return Brushes.Blue.Clone();

                default:
                    return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Converting back is not supported, so the binding must be one-way.
            throw new NotSupportedException();
        }
    }
}
