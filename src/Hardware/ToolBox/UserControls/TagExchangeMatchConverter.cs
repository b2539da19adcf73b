/*
 * Returns true when two bound tool-detect entries refer to the same master tool Id. It returns
 * false on a bad binding or when fewer than two values are bound.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class TagExchangeMatchConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (ToolControlGUI.WpfResources.Converters.ConverterUtils.ArrayHasBadBinding(values)) return false;
            if(values.Length < 2) return false;

            // A value that is not a ToolDetectDataDisplay yields a null Id. Two such values
            // compare equal and return true.
            var id1 = (values[0] as ToolDetectDataDisplay)?.mDetectData.ToolData.MasterTool.Id;
            var id2 = (values[1] as ToolDetectDataDisplay)?.mDetectData.ToolData.MasterTool.Id;

            return id1 == id2;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
