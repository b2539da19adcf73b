using System.Collections.Generic;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>A foam file as read by <see cref="FoamFileParser"/>: its header and its items in file order.</summary>
    public class ParsedFoamFile : AbstractImageArray
    {
        private const byte FOAM_GREY = 190;
        private const byte POCKET_GREY = 40;
        private const byte FINGER_CUT_GREY = 100;
        private const byte OTHER_CUT_GREY = 150;

        public FoamFileInfo HeaderInfo { get; }
        public List<FoamFileItem> FoamItems { get; }

        //---------------------------------------------------------------------------------------------
        internal ParsedFoamFile(FoamFileInfo headerInfo, List<FoamFileItem> foamItems)
        {
            HeaderInfo = headerInfo;
            FoamItems = foamItems;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The foam layout, one pixel a foam point: light grey foam, tool pockets dark, finger cuts
        /// darker grey, other cuts mid grey. Items without a silhouette and pixels off the foam are
        /// left out.
        /// </summary>
        protected override byte[,] GetImageArray()
        {
            var image = new byte[HeaderInfo.Height, HeaderInfo.Width];
            for (int row = 0; row < HeaderInfo.Height; row++)
            {
                for (int col = 0; col < HeaderInfo.Width; col++)
                {
                    image[row, col] = FOAM_GREY;
                }
            }

            foreach (FoamFileItem item in FoamItems)
            {
                SilData sil = item.Silhouette;
                if (sil == null)
                {
                    continue;
                }
                byte grey = item.IsToolType() ? POCKET_GREY : item.IsSentToCameras() ? FINGER_CUT_GREY : OTHER_CUT_GREY;
                for (int row = 0; row < sil.Height; row++)
                {
                    int y = sil.Ulc.Y + row;
                    if (y < 0 || y >= HeaderInfo.Height)
                    {
                        continue;
                    }
                    foreach (RunStrip strip in sil.RunCodes[row])
                    {
                        for (int x = sil.Ulc.X + strip.Offset; x < sil.Ulc.X + strip.Offset + strip.Length; x++)
                        {
                            if (x >= 0 && x < HeaderInfo.Width)
                            {
                                image[y, x] = grey;
                            }
                        }
                    }
                }
            }
            return image;
        }
    }
}
