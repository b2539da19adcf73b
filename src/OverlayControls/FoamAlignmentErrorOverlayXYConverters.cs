/*
 * Multi-value converters that compute the canvas offset for the current zoom, so that the view
 * slides from the whole canvas centered at minimum zoom to the target rectangle's center at
 * maximum zoom. The two classes run the same formula, one on X and width and the other on Y and
 * height. Both expect six values in order: target rectangle, border, canvas, minimum zoom, maximum
 * zoom and current zoom. Any null or badly bound value gives 0.0.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ToolControlGUI.WpfResources.Converters;

namespace ToolControlDevice.OverlayControls
{
    public class XOffsetZoomConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            for (int i=0; i < values.Length; i++)
                if (values[i] == null || ConverterUtils.ValueHasBadBinding(values[i]))
                    return 0.0;
            Rectangle targetRectangle = (Rectangle)values[0];
            Border container = (Border)values[1];
            Canvas canvas = (Canvas)values[2];
            double minZoom = (double)values[3];
            double maxZoom = (double)values[4];
            double zoom = (double)values[5];

            // This uses integer division, so a target at X 100 with width 51 gives a center of
            // 125.
            int targetCenterX = targetRectangle.Width / 2 + targetRectangle.X;
            double viewCenterX = container.ActualWidth / 2.0;
            // containerOffset is the unscaled shift that centers the canvas in the border at
            // minimum zoom. minOffset is where the target center then lands on screen.
            double containerOffset = container.ActualWidth / (minZoom * 2.0) - canvas.Width / 2.0;
            double minOffset = (targetCenterX + containerOffset) * minZoom;

            double minZoomWeight;
            double maxZoomWeight;

            // The two weights interpolate linearly between the zoom ends. When the range is empty,
            // only the minimum-zoom position is used.
            double deltaZoom = maxZoom - minZoom;
            if (deltaZoom == 0)
            {
                minZoomWeight = 0.0;
                maxZoomWeight = 1.0;
            }
            else
            {
                minZoomWeight = (zoom - minZoom) / deltaZoom;
                maxZoomWeight = (maxZoom - zoom) / deltaZoom;
            }
            
            // At zoom equal to minZoom this gives containerOffset, which centers the canvas. At
            // maxZoom it gives viewCenterX / maxZoom - targetCenterX, which puts the target center
            // at the view center once scaled.
            double xOffset = (((maxZoomWeight * minOffset) + (minZoomWeight * viewCenterX)) / zoom) - targetCenterX;

            return xOffset;
        }

        /// <summary>
        /// Only one-way conversion is supported.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class YOffsetZoomConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            for (int i = 0; i < values.Length; i++)
                if (values[i] == null || ConverterUtils.ValueHasBadBinding(values[i]))
                    return 0.0;
            Rectangle targetRectangle = (Rectangle)values[0];
            Border container = (Border)values[1];
            Canvas canvas = (Canvas)values[2];
            double minZoom = (double)values[3];
            double maxZoom = (double)values[4];
            double zoom = (double)values[5];

            // Same as the X converter, with integer halving of the height.
            int targetCenterY = targetRectangle.Height / 2 + targetRectangle.Y;
            double viewCenterY = container.ActualHeight / 2.0;
            double containerOffset = container.ActualHeight / (minZoom * 2.0) - canvas.Height / 2.0;
            double minOffset = (targetCenterY + containerOffset) * minZoom;

            double minZoomWeight;
            double maxZoomWeight;

            double deltaZoom = maxZoom - minZoom;
            if (deltaZoom == 0)
            {
                minZoomWeight = 0.0;
                maxZoomWeight = 1.0;
            }
            else
            {
                minZoomWeight = (zoom - minZoom) / deltaZoom;
                maxZoomWeight = (maxZoom - zoom) / deltaZoom;
            }

            double yOffset = (((maxZoomWeight * minOffset) + (minZoomWeight * viewCenterY)) / zoom) - targetCenterY;

            return yOffset;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
