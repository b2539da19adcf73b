using System;
using System.Windows;
using System.Windows.Controls;
using Common;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Picks the view of the overlay a ContentControl shows (see <see cref="OverlayViewLocator"/>):
    /// <c>&lt;ContentControl Content="{Binding Overlay.CurrentOverlay}" ContentTemplateSelector="{StaticResource OverlayViewSelector}"/&gt;</c>.
    /// An overlay without a view is shown as its text.
    /// </summary>
    public class OverlayViewSelector : DataTemplateSelector
    {
        //---------------------------------------------------------------------------------------------
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }
            Type viewType = OverlayViewLocator.FindViewType(item.GetType());
            if (viewType == null)
            {
                Log.Write(Log.Type.Warning, $"No view for {item.GetType().Name} ({OverlayViewLocator.GetViewName(item.GetType())})");
                return base.SelectTemplate(item, container);
            }
            return new DataTemplate(item.GetType()) { VisualTree = new FrameworkElementFactory(viewType) };
        }
    }
}
