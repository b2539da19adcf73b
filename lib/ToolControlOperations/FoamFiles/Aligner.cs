using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>
    /// Aligns a foam file to its drawer's image, on a background thread. The drawer image is
    /// averaged to one grey level a foam point; the foam is laid on it at every shift up to two
    /// fiducial spacings each way from its nominal place (foam point (0, 0) on image pixel (0, 0)),
    /// and the shift where the pockets differ most from the foam just around them (pocket floors
    /// and tools are darker or lighter than the foam's top) wins. The foam then has to stand out
    /// there as a whole and at each tool pocket, else a <see cref="FoamAlignmentException"/>
    /// names the part that does not match. On success every item of the foam file is moved by the
    /// shift, so its silhouettes lie on the drawer image (times the pixels a foam point).
    /// Progress is reported as text (UserState); a cancel ends the work as cancelled.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class Aligner : BackgroundWorker
    {
        /// <summary>The largest shift tried each way, in foam points.</summary>
        private const int MAX_SHIFT = 2 * FoamConstants.FOAM_POINTS_PER_FID_SPACING;
        /// <summary>The first search tries every this many points; the second every point around the best of the first.</summary>
        private const int COARSE_STEP = 4;
        /// <summary>How far around a pocket (in foam points) the foam is compared with it.</summary>
        private const int RING_WIDTH = 2;
        /// <summary>The least difference in grey level between the pockets and the foam around them.</summary>
        private const double MIN_LAYOUT_CONTRAST = 12.0;
        /// <summary>The least share of the whole foam's difference that each tool pocket must show, the same way round.</summary>
        private const double MIN_ITEM_CONTRAST_SHARE = 0.25;

        private readonly ParsedFoamFile mFoamFile;
        private readonly Bitmap mDrawerImage;
        private readonly double mFidSpacingInPixels;
        private readonly int mDrawerNumber;

        //---------------------------------------------------------------------------------------------
        public Aligner(ParsedFoamFile foamFile, Bitmap drawerImage, double fidSpacingInPixels, int drawerNumber)
        {
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            mFoamFile = foamFile;
            mDrawerImage = drawerImage;
            mFidSpacingInPixels = fidSpacingInPixels;
            mDrawerNumber = drawerNumber;
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            string status = $"{GUIStrings.Analyzing}: {GUIStrings.FoamFile} ({GUIStrings.Drawer} {mDrawerNumber})";
            ReportProgress(0, status);

            List<FoamFileItem> watchedItems = mFoamFile.FoamItems.Where(fi => fi.Silhouette != null && fi.IsSentToCameras()).ToList();
            if (watchedItems.Count == 0)
            {
                Log.Write($"Drawer {mDrawerNumber}: the foam file has no pockets, nothing to align");
                ReportProgress(100, GUIStrings.Complete);
                return;
            }

            double pixelsPerPoint = SilStretcher.GetPixelsPerFoamPoint(mFidSpacingInPixels);
            int[,] grey = GreyPerFoamPoint(mDrawerImage, pixelsPerPoint);
            bool[,] cutMask = CutMask();
            List<ItemPoints> itemPoints = watchedItems.Select(fi => new ItemPoints(fi, cutMask)).ToList();
            ItemPoints allPoints = ItemPoints.Combine(itemPoints);

            // First every COARSE_STEP points, then every point around the best of those.
            (int dx, int dy) best = (0, 0);
            double bestScore = double.MinValue;
            int searchRows = 2 * MAX_SHIFT / COARSE_STEP + 1;
            for (int dy = -MAX_SHIFT, done = 0; dy <= MAX_SHIFT; dy += COARSE_STEP, done++)
            {
                if (CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                ReportProgress(90 * done / searchRows, $"{status} {90 * done / searchRows}%");
                for (int dx = -MAX_SHIFT; dx <= MAX_SHIFT; dx += COARSE_STEP)
                {
                    ConsiderShift(allPoints, grey, dx, dy, ref best, ref bestScore);
                }
            }
            (int cx, int cy) = best;
            for (int dy = cy - COARSE_STEP + 1; dy < cy + COARSE_STEP; dy++)
            {
                for (int dx = cx - COARSE_STEP + 1; dx < cx + COARSE_STEP; dx++)
                {
                    ConsiderShift(allPoints, grey, dx, dy, ref best, ref bestScore);
                }
            }
            if (CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            double layoutContrast = allPoints.Contrast(grey, best.dx, best.dy) ?? 0;
            Log.Write($"Drawer {mDrawerNumber}: foam aligned at shift ({best.dx},{best.dy}) points, contrast {layoutContrast:0.0}, {pixelsPerPoint:0.###} px/pt");
            if (Math.Abs(layoutContrast) < MIN_LAYOUT_CONTRAST)
            {
                Rectangle layoutBounds = itemPoints.Select(ip => ip.Bounds).Aggregate(Rectangle.Union);
                throw new FoamAlignmentException(mFoamFile, mDrawerImage, layoutBounds,
                    $"Drawer {mDrawerNumber}: the foam file's pockets do not show in the drawer image (contrast {layoutContrast:0.0})");
            }

            foreach (ItemPoints item in itemPoints.Where(ip => ip.Item.IsToolType()))
            {
                double itemContrast = item.Contrast(grey, best.dx, best.dy) ?? 0;
                if (itemContrast * Math.Sign(layoutContrast) < MIN_ITEM_CONTRAST_SHARE * Math.Abs(layoutContrast))
                {
                    throw new FoamAlignmentException(mFoamFile, mDrawerImage, item.Bounds,
                        $"Drawer {mDrawerNumber}: pocket S{item.Item.SNumber} ({item.Item.PartNumber}) does not match the drawer image (contrast {itemContrast:0.0} of {layoutContrast:0.0})");
                }
            }

            foreach (FoamFileItem item in mFoamFile.FoamItems.Where(fi => fi.Silhouette != null))
            {
                item.Silhouette.MoveBy(best.dx, best.dy);
            }
            ReportProgress(100, GUIStrings.Complete);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Keeps the shift when the pockets differ more from the foam around them there.</summary>
        private static void ConsiderShift(ItemPoints points, int[,] grey, int dx, int dy, ref (int dx, int dy) best, ref double bestScore)
        {
            double? contrast = points.Contrast(grey, dx, dy);
            if (contrast.HasValue && Math.Abs(contrast.Value) > bestScore)
            {
                bestScore = Math.Abs(contrast.Value);
                best = (dx, dy);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every cut of the foam (any item), one element a foam point [y, x].</summary>
        private bool[,] CutMask()
        {
            var mask = new bool[mFoamFile.HeaderInfo.Height, mFoamFile.HeaderInfo.Width];
            foreach (FoamFileItem item in mFoamFile.FoamItems.Where(fi => fi.Silhouette != null))
            {
                SilData sil = item.Silhouette;
                for (int row = 0; row < sil.Height; row++)
                {
                    foreach (RunStrip strip in sil.RunCodes[row])
                    {
                        for (int x = sil.Ulc.X + strip.Offset; x < sil.Ulc.X + strip.Offset + strip.Length; x++)
                        {
                            if (InBounds(mask, sil.Ulc.Y + row, x))
                            {
                                mask[sil.Ulc.Y + row, x] = true;
                            }
                        }
                    }
                }
            }
            return mask;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The drawer image's mean grey level (0 to 255) in each square of one foam point [y, x].</summary>
        private static int[,] GreyPerFoamPoint(Bitmap image, double pixelsPerPoint)
        {
            int width = (int)(image.Width / pixelsPerPoint);
            int height = (int)(image.Height / pixelsPerPoint);
            if (pixelsPerPoint <= 0 || width < 1 || height < 1)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ImageNotAvailable, ConditionLocations.emDrawerTraining,
                    $"drawer image {image.Width}x{image.Height} too small for {pixelsPerPoint} pixels a foam point"));
            }

            var sums = new long[height, width];
            var counts = new int[height, width];
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var line = new byte[data.Stride];
                for (int y = 0; y < image.Height; y++)
                {
                    int pointY = (int)(y / pixelsPerPoint);
                    if (pointY >= height)
                    {
                        break;
                    }
                    Marshal.Copy(data.Scan0 + y * data.Stride, line, 0, data.Stride);
                    for (int x = 0; x < image.Width; x++)
                    {
                        int pointX = (int)(x / pixelsPerPoint);
                        if (pointX >= width)
                        {
                            break;
                        }
                        // Bytes are blue, green, red.
                        sums[pointY, pointX] += (114 * line[3 * x] + 587 * line[3 * x + 1] + 299 * line[3 * x + 2]) / 1000;
                        counts[pointY, pointX]++;
                    }
                }
            }
            finally
            {
                image.UnlockBits(data);
            }

            var grey = new int[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    grey[y, x] = counts[y, x] == 0 ? 0 : (int)(sums[y, x] / counts[y, x]);
                }
            }
            return grey;
        }

        //---------------------------------------------------------------------------------------------
        private static bool InBounds<T>(T[,] array, int y, int x)
        {
            return y >= 0 && x >= 0 && y < array.GetLength(0) && x < array.GetLength(1);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The foam points of a pocket, and of the uncut foam within RING_WIDTH points around it.</summary>
        private sealed class ItemPoints
        {
            public FoamFileItem Item { get; }
            public Rectangle Bounds { get; }
            private readonly List<Point> mInside;
            private readonly List<Point> mRing;

            //-----------------------------------------------------------------------------------------
            public ItemPoints(FoamFileItem item, bool[,] cutMask)
            {
                Item = item;
                SilData sil = item.Silhouette;
                Bounds = new Rectangle(sil.Ulc.X, sil.Ulc.Y, sil.Width, sil.Height);
                mInside = new List<Point>();
                mRing = new List<Point>();

                bool[,] mask = sil.ToMask();
                var near = new bool[sil.Height + 2 * RING_WIDTH, sil.Width + 2 * RING_WIDTH];
                for (int row = 0; row < sil.Height; row++)
                {
                    for (int col = 0; col < sil.Width; col++)
                    {
                        if (!mask[row, col])
                        {
                            continue;
                        }
                        mInside.Add(new Point(sil.Ulc.X + col, sil.Ulc.Y + row));
                        for (int ny = row; ny <= row + 2 * RING_WIDTH; ny++)
                        {
                            for (int nx = col; nx <= col + 2 * RING_WIDTH; nx++)
                            {
                                near[ny, nx] = true;
                            }
                        }
                    }
                }
                for (int ny = 0; ny < near.GetLength(0); ny++)
                {
                    for (int nx = 0; nx < near.GetLength(1); nx++)
                    {
                        int y = sil.Ulc.Y - RING_WIDTH + ny;
                        int x = sil.Ulc.X - RING_WIDTH + nx;
                        if (near[ny, nx] && InBounds(cutMask, y, x) && !cutMask[y, x])
                        {
                            mRing.Add(new Point(x, y));
                        }
                    }
                }
            }

            //-----------------------------------------------------------------------------------------
            private ItemPoints(List<Point> inside, List<Point> ring)
            {
                mInside = inside;
                mRing = ring;
            }

            //-----------------------------------------------------------------------------------------
            public static ItemPoints Combine(List<ItemPoints> items)
            {
                return new ItemPoints(items.SelectMany(i => i.mInside).ToList(), items.SelectMany(i => i.mRing).ToList());
            }

            //-----------------------------------------------------------------------------------------
            /// <summary>
            /// The mean grey level inside minus the mean around, with the foam shifted by (dx, dy);
            /// null when less than half of either lies on the image.
            /// </summary>
            public double? Contrast(int[,] grey, int dx, int dy)
            {
                double? inside = Mean(mInside, grey, dx, dy);
                double? ring = Mean(mRing, grey, dx, dy);
                return inside.HasValue && ring.HasValue ? inside - ring : null;
            }

            //-----------------------------------------------------------------------------------------
            private static double? Mean(List<Point> points, int[,] grey, int dx, int dy)
            {
                long sum = 0;
                int count = 0;
                foreach (Point p in points)
                {
                    int y = p.Y + dy;
                    int x = p.X + dx;
                    if (InBounds(grey, y, x))
                    {
                        sum += grey[y, x];
                        count++;
                    }
                }
                return count == 0 || count * 2 < points.Count ? null : (double?)sum / count;
            }
        }
    }
}
