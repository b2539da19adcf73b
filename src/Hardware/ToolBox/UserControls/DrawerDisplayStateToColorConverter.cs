/*
 * Picks the brush for a drawer indicator from a DrawerStateDisplay, with checks in fixed priority
 * order. A bool ConverterParameter switches to employee mode. In that mode the indicator shows the
 * current employee's tool state only where it differs from the drawer's overall state.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    public class DrawerDisplayStateToColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// Brushes are looked up once, when the converter is constructed, so a missing resource key
        /// fails at construction rather than on each conversion.
        /// </summary>
        private readonly Brush DrawerOpen = (Brush) Application.Current.FindResource("StdAlertBrush");
        private readonly Brush NeedsConfirm = (Brush)Application.Current.FindResource("StdNeedsVerifyBrush");
        private readonly Brush DrawerAlert = (Brush) Application.Current.FindResource("BlackyCaneBrush");
        private readonly Brush DrawerToolAlert = (Brush)Application.Current.FindResource("CandyCaneBrush");
        private readonly Brush IssuedTool = (Brush) Application.Current.FindResource("StdWarningBrush");
        private readonly Brush IssuedToolMgdOut = (Brush)Application.Current.FindResource("StdMgdOutBrush");
        private readonly Brush AllGood = (Brush)Application.Current.FindResource("StdForegroundBrush");
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning UnsetValue lets WPF fall back to the binding's fallback or default value.
            if (ToolControlGUI.WpfResources.Converters.ConverterUtils.ArrayHasBadBinding(values)) return DependencyProperty.UnsetValue;
            var drawerDisp = (DrawerStateDisplay)values[0];
            // The parameter must be a boxed bool. A null or string parameter throws here.
            bool isEmp = (bool) parameter;

            // A null display is treated as an open drawer, which also keeps the member accesses
            // below from seeing null.
            if (drawerDisp?.IsOpen ?? true) return DrawerOpen;           
            if (drawerDisp.GeneratesBadDrawerStateStatus) return DrawerAlert;
            if (drawerDisp.HasPendingVerifyOrConfirm) return NeedsConfirm;

            Brush baseBrush;

            // The first true test wins. For example, a drawer with both an alerted tool and issued
            // tools gets DrawerToolAlert.
            if (drawerDisp.HasNeedsVerifyOrConfirmTools) baseBrush = NeedsConfirm;
            else if (drawerDisp.HasAlertedTool) baseBrush = DrawerToolAlert;
            else if (drawerDisp.HasIssuedTools) baseBrush = IssuedTool;
            else if (drawerDisp.HasIssuedToolsManagedOutOfBox) baseBrush = IssuedToolMgdOut;
            else baseBrush = AllGood;

            if (isEmp)
            {
                // No valid employee means there is no per-employee state to show.
                if (drawerDisp.EmployeeIsValid == false) return Brushes.Transparent;

                Brush brush;

                if (drawerDisp.EmployeeHasNeedsVerifyOrConfirmTools) brush = NeedsConfirm;
                else if (drawerDisp.EmployeeHasAlertedTool) brush = DrawerToolAlert;
                else if (drawerDisp.EmployeeHasIssuedTools) brush = IssuedTool;
                else if (drawerDisp.EmployeeHasIssuedToolsManagedOutOfBox) brush = IssuedToolMgdOut;
                else brush = AllGood;

                // Both brushes come from the same cached fields, so reference equality means the
                // same category. If the drawer and the employee both have issued tools, the result
                // is Transparent. If the employee has none, AllGood is returned.
                if (baseBrush == brush) return Brushes.Transparent;

                return brush;
            }

            return baseBrush;

        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
