namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class BayerIndices
    {
        public enum PixelColor
        {
            Blue,
            Red,
            Green1,
            Green2,
            Invalid
        }

        private int mHorizontalResolution;
        private int mVerticalResolution;

        public int MiddleCenter { get; private set; }
        public int MiddleLeft => MiddleCenter - 1;
        public int MiddleRight => MiddleCenter + 1;
        public int UpperCenter => MiddleCenter - mHorizontalResolution;
        public int UpperLeft => MiddleCenter - mHorizontalResolution - 1;
        public int UpperRight => MiddleCenter - mHorizontalResolution + 1;
        public int LowerCenter => MiddleCenter + mHorizontalResolution;
        public int LowerLeft => MiddleCenter + mHorizontalResolution - 1;
        public int LowerRight => MiddleCenter + mHorizontalResolution + 1;

        /// <summary>
        /// The -rows- in sensor data are BG or GR
        /// 
        /// Row  Column value
        /// 0    0      --> B
        /// 0    1      --> G
        /// 0    2      --> B
        /// 0    3      --> G
        /// 0    4      --> B
        /// 1    0      --> G
        /// 1    1      --> R
        /// 1    2      --> G
        /// 1    3      --> R
        /// 1    4      --> G
        /// 2    0      --> B
        /// 2    1      --> G
        /// 2    2      --> B
        /// 2    3      --> G
        /// 2    4      --> B  
        /// 3    0      --> G
        /// 3    1      --> R
        /// 3    2      --> G 
        /// 3    3      --> R
        /// 3    4      --> G  
        /// </summary>
        public static PixelColor GetPixelColor(int column, int row)
        {
            // Even rows are B G B G..., and odd rows are G R G R....
            if (row % 2 == 0)
            {
                return column % 2 == 0 ? PixelColor.Blue : PixelColor.Green1;
            }

            return column % 2 == 1 ? PixelColor.Red : PixelColor.Green2;
        }

        public PixelColor Color
        {
            get
            {
                // Row and column are worked out from the flat index. The first and last row and
                // column, and any index past the end, are reported Invalid.
                int rows = MiddleCenter / mHorizontalResolution;
                int columns = MiddleCenter % mHorizontalResolution;

                if (rows == 0 || columns == 0 || rows >= mVerticalResolution - 1 || columns == mHorizontalResolution - 1)
                {
                    return PixelColor.Invalid;
                }

                return GetPixelColor(columns, rows);
            }
        }

        public BayerIndices(int horizontalResolution, int verticalResolution)
        {
            mHorizontalResolution = horizontalResolution;
            mVerticalResolution = verticalResolution;

            MiddleCenter = 0;
        }

        public void Advance()
        {
            MiddleCenter++;
        }
    }
}
