namespace ToolControlOperations.FoamFiles
{
    /// <summary>Turns silhouettes for the cameras, whose sensors lie a quarter turn from the drawer image.</summary>
    public static class SilRotater
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The silhouette turned a quarter turn clockwise (rows running downwards) inside its own
        /// bounding box, which keeps its upper-left corner: width and height swap, and the pixel in
        /// row r, column c of the original lands in row c, column (Height - 1 - r). So an original
        /// row becomes a column, the bottom row turning into the left column.
        /// The original is not changed; the result has its pixels per point.
        /// </summary>
        public static SilData RotateSil90DegCW(SilData sil)
        {
            bool[,] mask = sil.ToMask();
            var rotated = new bool[sil.Width, sil.Height];
            for (int row = 0; row < sil.Height; row++)
            {
                for (int col = 0; col < sil.Width; col++)
                {
                    rotated[col, sil.Height - 1 - row] = mask[row, col];
                }
            }

            var runCodes = new System.Collections.Generic.List<System.Collections.Generic.List<RunStrip>>(sil.Width);
            for (int row = 0; row < sil.Width; row++)
            {
                var runCode = new System.Collections.Generic.List<RunStrip>();
                int col = 0;
                while (col < sil.Height)
                {
                    if (!rotated[row, col])
                    {
                        col++;
                        continue;
                    }
                    int start = col;
                    while (col < sil.Height && rotated[row, col])
                    {
                        col++;
                    }
                    runCode.Add(new RunStrip(start, col - start));
                }
                runCodes.Add(runCode);
            }

            // Kept as the full turned box (not cut to its pixels), so the corner stays where it is.
            return new SilData(sil.Ulc, sil.Height, sil.Width, runCodes) { PixelsPerPoint = sil.PixelsPerPoint };
        }
    }
}
