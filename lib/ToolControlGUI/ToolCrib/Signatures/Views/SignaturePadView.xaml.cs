using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ToolControlGUI.ToolCrib.Signatures.Views
{
    /// <summary>
    /// The view of the signature pad (SignaturePadVM): the strokes drawn are written to its
    /// Signature as text, one stroke a line of "x,y" points separated by spaces.
    /// </summary>
    public partial class SignaturePadView : UserControl
    {
        public SignaturePadView()
        {
            InitializeComponent();
        }

        //---------------------------------------------------------------------------------------------
        private void OnStrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            WriteSignature();
        }

        //---------------------------------------------------------------------------------------------
        private void OnClearClicked(object sender, RoutedEventArgs e)
        {
            Pad.Strokes.Clear();
            WriteSignature();
        }

        //---------------------------------------------------------------------------------------------
        private void WriteSignature()
        {
            if (DataContext is SignaturePadVM pad)
            {
                pad.Signature = string.Join("\n", Pad.Strokes.Select(stroke =>
                    string.Join(" ", stroke.StylusPoints.Select(p => string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#}", p.X, p.Y)))));
            }
        }
    }
}
