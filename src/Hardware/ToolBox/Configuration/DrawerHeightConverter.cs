/*
 * Multi-binding converter that scales a drawer's drawn height from the available pixel height, the
 * slot count and the drawer's slot height.
 */
using System;
using System.Globalization;
using ToolControlGUI.WpfResources.Converters;
using ToolControlSystem;

namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    public class DrawerHeightConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (ConverterUtils.ArrayHasBadBinding(values))
            {
                return 0d;
            }

            // A zero second value would divide by zero below, so 0 is returned instead, as it is
            // for a bad binding.
            if ((int) values[1] == 0)
            {
                return 0d;
            } // stops divide by zero
            double totalHeight = (double) values[0];
            int slotHeight = (int) values[1];
            int drawerHeight = (int) values[2];
            // Example: a total of 300, 14 slots and a 2-slot drawer give (300-28)*(2/14.0), about
            // 38.86.
            return (totalHeight - 2 * slotHeight) * (drawerHeight / (double) slotHeight);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
