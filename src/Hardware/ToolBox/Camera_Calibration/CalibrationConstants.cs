using System;
using System.Linq;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Fixed values of toolbox camera calibration: which cameras see each calibration strip, the
    /// drawers the white strip is measured in, the sensor, and the calibration strip's dot pattern.
    /// </summary>
    public static class CalibrationConstants
    {
        /// <summary>The cameras (one-based ids) that see one calibration strip.</summary>
        public class CalibrationStripCameras
        {
            public int[] CameraIds { get; }

            public CalibrationStripCameras(params int[] cameraIds)
            {
                CameraIds = cameraIds;
            }

            public bool Contains(int cameraId) => CameraIds.Contains(cameraId);
        }

        /// <summary>
        /// A box of up to four cameras is covered by one strip. Six cameras need a left and a right
        /// strip; cameras 3 and 4 see both, which links the two halves.
        /// </summary>
        public static readonly CalibrationStripCameras CAL_STRIP_LEFT = new CalibrationStripCameras(1, 2, 3, 4);
        public static readonly CalibrationStripCameras CAL_STRIP_RIGHT = new CalibrationStripCameras(3, 4, 5, 6);

        /// <summary>The top drawer, where full calibration and white balance are done.</summary>
        public const int MINIMUM_DRAWER_NUMBER = 1;

        /// <summary>The second drawer, the middle of the three white strip measurements.</summary>
        public const int TWO_DRAWER_NUMBER = 2;

        /// <summary>Sensor size in pixels (columns by rows).</summary>
        public const int SENSOR_WIDTH = 2592;
        public const int SENSOR_HEIGHT = 2006;

        /// <summary>Columns of the camera view a drawer is scanned through.</summary>
        public const int VIEW_COLUMN_COUNT = 1280;

        /// <summary>Rows of the camera view a drawer is scanned through.</summary>
        public const int VIEW_ROW_COUNT = 288;

        /// <summary>
        /// The dots (fids) of the calibration and position strips, and how far apart they look at a
        /// drawer position.
        /// <para>
        /// The calibration strip is a row of dot columns one fid spacing apart, each with up to
        /// <see cref="ROWS_PER_COLUMN"/> dots one spacing apart; the bits of a column's value say
        /// which of its dots are printed (bit 0 = top row). Every fourth column (pattern index
        /// 0, 4, 8, …) is a full column (<see cref="FULL_COLUMN_VALUE"/>). The column after a full
        /// column carries the block number plus one (1 to 30), so the full column at pattern index
        /// 4 b is followed by value b + 1; the two columns after that carry
        /// <see cref="FILLER_COLUMN_VALUE"/>.
        /// </para>
        /// </summary>
        public static class Fid
        {
            public const int ROWS_PER_COLUMN = 5;
            public const int FULL_COLUMN_VALUE = 0x1F;
            public const int FILLER_COLUMN_VALUE = 0x11;
            public const int COLUMNS_PER_BLOCK = 4;
            public const int MAX_BLOCK_NUMBER = 29;

            /// <summary>Dot diameter as a part of the fid spacing.</summary>
            public const double DIAMETER_TO_SPACING = 2.0 / 3;

            // 1 / spacing grows linearly with the drawer position (the distance from the camera):
            // fitted to measured boxes, position 1 gives 43.0 pixels and position 13 gives 22.4.
            private const double INVERSE_SPACING_AT_POSITION_0 = 0.02146;
            private const double INVERSE_SPACING_PER_POSITION = 0.00181;

            //---------------------------------------------------------------------------------------------
            /// <summary>Fid spacing in pixels at a drawer position (zero-based top slot of the drawer).</summary>
            public static double GetApproximatePixelSpacing(int drawerPosition)
            {
                int position = Math.Max(0, drawerPosition);
                return 1.0 / (INVERSE_SPACING_AT_POSITION_0 + INVERSE_SPACING_PER_POSITION * position);
            }

            //---------------------------------------------------------------------------------------------
            /// <summary>The value the column at a pattern index carries.</summary>
            public static int GetColumnValue(int patternIndex)
            {
                switch (patternIndex % COLUMNS_PER_BLOCK)
                {
                    case 0:
                        return FULL_COLUMN_VALUE;
                    case 1:
                        return patternIndex / COLUMNS_PER_BLOCK + 1;
                    default:
                        return FILLER_COLUMN_VALUE;
                }
            }
        }
    }
}
