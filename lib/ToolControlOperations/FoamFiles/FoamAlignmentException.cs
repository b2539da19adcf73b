using System;
using System.Drawing;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>
    /// The drawer image does not match the foam file: the foam, the drawer image, and the part of
    /// the foam image (one pixel a foam point) where they disagree.
    /// </summary>
    public class FoamAlignmentException : Exception
    {
        public ParsedFoamFile FoamFile { get; }
        public Bitmap DrawerImage { get; }
        public Rectangle ErrorBoundary { get; }

        //---------------------------------------------------------------------------------------------
        public FoamAlignmentException(ParsedFoamFile foamFile, Bitmap drawerImage, Rectangle errorBoundary, string message)
            : base(message)
        {
            FoamFile = foamFile;
            DrawerImage = drawerImage;
            ErrorBoundary = errorBoundary;
        }
    }
}
