/*
 * Code-behind for the foam alignment overlay; once the control has loaded, it sets the zoom
 * slider's range from the sizes of the image border, the canvas and the target rectangle.
 */
using System.Windows;
using System.Windows.Controls;

namespace ToolControlDevice.OverlayControls
{
    /// <summary>
    /// Interaction logic for FoamAlignmentErrorOverlayView.xaml
    /// </summary>
    public partial class FoamAlignmentErrorOverlayView : UserControl
    {
        public FoamAlignmentErrorOverlayView()
        {
            InitializeComponent();

        }

        /// <summary>
        /// The minimum zoom fits the whole canvas in the border and the maximum fits the target
        /// rectangle, taking the smaller axis ratio. For example, a 400-wide border over a
        /// 1600-wide canvas gives 0.25 horizontally.
        /// </summary>
        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            ZoomSlider.Minimum = System.Math.Min(FoamImageBorder.ActualWidth / FoamImageCanvas.Width, FoamImageBorder.ActualHeight / FoamImageCanvas.Height);
            ZoomSlider.Maximum = System.Math.Min(FoamImageBorder.ActualWidth / TargetRectangle.Width, FoamImageBorder.ActualHeight / TargetRectangle.Height);
            ZoomSlider.Value = ZoomSlider.Minimum;
        }
    }
}
