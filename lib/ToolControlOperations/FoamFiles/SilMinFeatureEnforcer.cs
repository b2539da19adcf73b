using System.Drawing;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>Widens the thin parts of silhouettes, which cameras cannot judge reliably.</summary>
    public static class SilMinFeatureEnforcer
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Changes the silhouette in place, growing its thin parts: first each run of pixels along
        /// a row, then each run along a column, that is shorter than <paramref name="minSize"/>
        /// grows evenly on both sides (the odd pixel on the right or bottom) to that length. A run
        /// of 10 with a minimum of 36 grows by 13 pixels each side; the silhouette may grow past
        /// its box, whose corner and size change to match.
        /// </summary>
        public static void ExpandSilFeaturesToMinSize(SilData sil, int minSize)
        {
            if (minSize <= 1 || sil.Height == 0)
            {
                return;
            }

            // Room for a one-pixel run to grow on every side.
            int margin = minSize;
            bool[,] original = sil.ToMask();
            var mask = new bool[sil.Height + 2 * margin, sil.Width + 2 * margin];
            for (int row = 0; row < sil.Height; row++)
            {
                for (int col = 0; col < sil.Width; col++)
                {
                    mask[row + margin, col + margin] = original[row, col];
                }
            }

            WidenRuns(mask, minSize, alongRows: true);
            WidenRuns(mask, minSize, alongRows: false);

            SilData widened = SilData.FromMask(mask, new Point(sil.Ulc.X - margin, sil.Ulc.Y - margin));
            sil.CopyShapeFrom(widened);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Grows the runs shorter than minSize along the rows (or the columns) of the mask.</summary>
        private static void WidenRuns(bool[,] mask, int minSize, bool alongRows)
        {
            int lines = alongRows ? mask.GetLength(0) : mask.GetLength(1);
            int length = alongRows ? mask.GetLength(1) : mask.GetLength(0);
            for (int line = 0; line < lines; line++)
            {
                bool Get(int i) => alongRows ? mask[line, i] : mask[i, line];
                void Set(int i)
                {
                    if (alongRows)
                    {
                        mask[line, i] = true;
                    }
                    else
                    {
                        mask[i, line] = true;
                    }
                }

                // The runs are found first, so growing one does not change what the next one is.
                var shortRuns = new System.Collections.Generic.List<(int Start, int End)>();
                int pos = 0;
                while (pos < length)
                {
                    if (!Get(pos))
                    {
                        pos++;
                        continue;
                    }
                    int start = pos;
                    while (pos < length && Get(pos))
                    {
                        pos++;
                    }
                    if (pos - start < minSize)
                    {
                        shortRuns.Add((start, pos));
                    }
                }

                foreach ((int start, int end) in shortRuns)
                {
                    int missing = minSize - (end - start);
                    int newStart = start - missing / 2;
                    int newEnd = end + (missing - missing / 2);
                    for (int i = newStart; i < newEnd; i++)
                    {
                        Set(i);
                    }
                }
            }
        }
    }
}
