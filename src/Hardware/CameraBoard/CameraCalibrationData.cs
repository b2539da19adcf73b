using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.CameraBoard
{
    /// <summary>
    /// The calibration one camera board keeps in its flash: the system layout it was configured
    /// for, its chip window and gains, the white strip cut-ins and, for every drawer, the fid
    /// spacing, the dot location, the canvas offsets of all cameras and the rotation correction
    /// (RCP) that maps the camera's dewarped view onto the drawer canvas. It is read from the camera
    /// with the ReportCameraCalibrationDataCommand (<see cref="FromPayload"/>) and stored as JSON in
    /// a <see cref="CameraCalibrationSet"/>.
    /// </summary>
    [Serializable]
    public class CameraCalibrationData
    {
        /// <summary>Cut-in and drawer tables are kept for every slot a toolbox can have.</summary>
        public const int MAX_DRAWER_SLOTS = 14;

        /// <summary>One-based camera id (1 = master).</summary>
        public int CameraId { get; set; }

        public int NumSystemCameras { get; set; }

        /// <summary>Drawers actually configured; DrawerCalData can hold more entries than this.</summary>
        public int NumToolboxDrawers { get; set; }

        public ImageStorageOptions ImagesToSend { get; set; }

        public CameraChipConfigData CameraChipConfig { get; set; }

        /// <summary>White strip cut-in rows at the top of the 288-row view, one per drawer.</summary>
        public int[] CutInsTop { get; set; }

        /// <summary>White strip cut-in rows at the bottom of the 288-row view, one per drawer.</summary>
        public int[] CutInsBottom { get; set; }

        /// <summary>Calibration of each drawer, in drawer order (drawer 1 first).</summary>
        public DrawerCalibrationData[] DrawerCalData { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Slot height of each configured drawer, as the drawer configuration selector takes them.
        /// Drawer positions are the zero-based top slots, so the first height is measured from -1:
        /// positions 1, 2, 3, 4, 6 give heights 2, 1, 1, 1, 2.
        /// </summary>
        public List<int> GetDrawerConfigSlotHeights()
        {
            var heights = new List<int>();
            int lastPosition = -1;
            foreach (var drawer in (DrawerCalData ?? new DrawerCalibrationData[0]).Take(NumToolboxDrawers))
            {
                heights.Add(drawer.DrawerPosition - lastPosition);
                lastPosition = drawer.DrawerPosition;
            }

            return heights;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{nameof(CameraId)}: {CameraId}; {nameof(NumSystemCameras)}: {NumSystemCameras}; " +
                          $"{nameof(NumToolboxDrawers)}: {NumToolboxDrawers}; {nameof(ImagesToSend)}: {ImagesToSend}");
            sb.AppendLine($"{nameof(CameraChipConfig)}: {CameraChipConfig?.LogInfo()}");
            sb.AppendLine($"{nameof(CutInsTop)}: {JoinValues(CutInsTop)}; {nameof(CutInsBottom)}: {JoinValues(CutInsBottom)}");
            if (DrawerCalData != null)
            {
                for (int i = 0; i < DrawerCalData.Length; i++)
                {
                    sb.AppendLine($"Drawer {i + 1}: {DrawerCalData[i]?.LogInfo()}");
                }
            }

            return sb.ToString();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// One block per camera; a camera without data (null entry) is listed as such.
        /// </summary>
        public static string LogInfo(IEnumerable<CameraCalibrationData> calDataSet)
        {
            var sb = new StringBuilder();
            if (calDataSet == null)
            {
                return "No camera calibration data";
            }

            int index = 0;
            foreach (var calData in calDataSet)
            {
                index++;
                sb.AppendLine($"Camera calibration data [{index}]:");
                sb.AppendLine(calData == null ? "\tnull" : calData.LogInfo());
            }

            return sb.ToString();
        }

        //---------------------------------------------------------------------------------------------
        private static string JoinValues<T>(IEnumerable<T> values)
        {
            return values == null ? "null" : string.Join(",", values);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Decodes the data the camera answers to a calibration data request (the reply after the
        /// command and status bytes). All values are little-endian:
        /// <code>
        /// camera id u8, number of cameras u8, number of drawers u8, images to send u8,
        /// chip config: RowStart, RowSize, ColumnStart, ColumnSize, ShutterWidth, RedGain,
        ///              Green1Gain, Green2Gain, BlueGain, TargetIntensity (u16 each),
        /// cut-ins: 14 x (top u8, bottom u8),
        /// per drawer: position u8, fid spacing f32, dot location i16, canvas width u16,
        ///             one canvas offset i16 per camera, RCP 6 x f32 (A, B, C, D, Tx, Ty).
        /// </code>
        /// Throws ArgumentException when the data is shorter than its own counts say.
        /// </summary>
        public static CameraCalibrationData FromPayload(byte[] data, int offset = 0)
        {
            var reader = new PayloadReader(data, offset);
            var calData = new CameraCalibrationData
            {
                CameraId = reader.ReadByte(),
                NumSystemCameras = reader.ReadByte(),
                NumToolboxDrawers = reader.ReadByte(),
                ImagesToSend = (ImageStorageOptions)reader.ReadByte(),
                CameraChipConfig = new CameraChipConfigData
                {
                    RowStart = reader.ReadUInt16(),
                    RowSize = reader.ReadUInt16(),
                    ColumnStart = reader.ReadUInt16(),
                    ColumnSize = reader.ReadUInt16(),
                    ShutterWidth = reader.ReadUInt16(),
                    RedGain = reader.ReadUInt16(),
                    Green1Gain = reader.ReadUInt16(),
                    Green2Gain = reader.ReadUInt16(),
                    BlueGain = reader.ReadUInt16(),
                    TargetIntensity = reader.ReadUInt16(),
                },
                CutInsTop = new int[MAX_DRAWER_SLOTS],
                CutInsBottom = new int[MAX_DRAWER_SLOTS],
            };

            for (int i = 0; i < MAX_DRAWER_SLOTS; i++)
            {
                calData.CutInsTop[i] = reader.ReadByte();
                calData.CutInsBottom[i] = reader.ReadByte();
            }

            calData.DrawerCalData = new DrawerCalibrationData[calData.NumToolboxDrawers];
            for (int drawer = 0; drawer < calData.NumToolboxDrawers; drawer++)
            {
                var drawerData = new DrawerCalibrationData
                {
                    DrawerPosition = reader.ReadByte(),
                    FidSpacingInPixels = reader.ReadSingle(),
                    DotLocationOffset = reader.ReadInt16(),
                    CanvasWidth = reader.ReadUInt16(),
                    Offsets = new int[calData.NumSystemCameras],
                };
                for (int cam = 0; cam < calData.NumSystemCameras; cam++)
                {
                    drawerData.Offsets[cam] = reader.ReadInt16();
                }

                drawerData.Rcp = new AffineTransform(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                                                     reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                calData.DrawerCalData[drawer] = drawerData;
            }

            return calData;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Chip window, exposure and gains of a camera. Every value is optional: a null value is
        /// not sent to the camera (see SendCalDataCommand) and keeps what the camera has.
        /// Rows are sensor rows; the image is read out bottom-up, so the top row of an image lies
        /// at image-space row -(RowStart + RowSize) (<see cref="RowStartImageSpace"/>), the same
        /// origin CalibrationImage reports.
        /// </summary>
        [Serializable]
        public class CameraChipConfigData
        {
            public int? RowStart { get; set; }
            public int? RowSize { get; set; }
            public int? ColumnStart { get; set; }
            public int? ColumnSize { get; set; }
            public int? ShutterWidth { get; set; }
            public int? RedGain { get; set; }
            public int? Green1Gain { get; set; }
            public int? Green2Gain { get; set; }
            public int? BlueGain { get; set; }
            public int? TargetIntensity { get; set; }

            /// <summary>
            /// Top row of the view in image space, -(RowStart + RowSize). Setting it sets RowStart
            /// for the current RowSize, so RowSize is to be set first; it stays unset while either
            /// is unknown.
            /// </summary>
            [JsonIgnore]
            public int? RowStartImageSpace
            {
                get => RowStart.HasValue && RowSize.HasValue ? -(RowStart.Value + RowSize.Value) : (int?)null;
                set => RowStart = value.HasValue && RowSize.HasValue ? -value.Value - RowSize.Value : (int?)null;
            }

            public CameraChipConfigData()
            {
            }

            /// <summary>Copy of another configuration.</summary>
            public CameraChipConfigData(CameraChipConfigData other)
            {
                Update(other);
            }

            //---------------------------------------------------------------------------------------------
            /// <summary>Takes over every value the other configuration has set; the rest stays.</summary>
            public void Update(CameraChipConfigData other)
            {
                if (other == null)
                {
                    return;
                }

                RowStart = other.RowStart ?? RowStart;
                RowSize = other.RowSize ?? RowSize;
                ColumnStart = other.ColumnStart ?? ColumnStart;
                ColumnSize = other.ColumnSize ?? ColumnSize;
                ShutterWidth = other.ShutterWidth ?? ShutterWidth;
                RedGain = other.RedGain ?? RedGain;
                Green1Gain = other.Green1Gain ?? Green1Gain;
                Green2Gain = other.Green2Gain ?? Green2Gain;
                BlueGain = other.BlueGain ?? BlueGain;
                TargetIntensity = other.TargetIntensity ?? TargetIntensity;
            }

            //---------------------------------------------------------------------------------------------
            public string LogInfo()
            {
                return $"{nameof(RowStart)}={RowStart}; {nameof(RowSize)}={RowSize}; {nameof(RowStartImageSpace)}={RowStartImageSpace}; " +
                       $"{nameof(ColumnStart)}={ColumnStart}; {nameof(ColumnSize)}={ColumnSize}; {nameof(ShutterWidth)}={ShutterWidth}; " +
                       $"{nameof(RedGain)}={RedGain}; {nameof(Green1Gain)}={Green1Gain}; {nameof(Green2Gain)}={Green2Gain}; " +
                       $"{nameof(BlueGain)}={BlueGain}; {nameof(TargetIntensity)}={TargetIntensity};";
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Calibration of one drawer as one camera sees it.</summary>
        [Serializable]
        public class DrawerCalibrationData
        {
            /// <summary>Zero-based top slot of the drawer (slot 0 is the top of the box).</summary>
            public int DrawerPosition { get; set; }

            /// <summary>Fid spacing of the drawer's foam grid in dewarped pixels.</summary>
            public float FidSpacingInPixels { get; set; }

            /// <summary>Column of the position strip centre in the camera's view.</summary>
            public int DotLocationOffset { get; set; }

            /// <summary>Width of each camera's part of the drawer canvas.</summary>
            public int CanvasWidth { get; set; }

            /// <summary>Canvas offset of each camera (index = camera id - 1).</summary>
            public int[] Offsets { get; set; }

            /// <summary>Rotation correction of the camera's dewarped view for this drawer.</summary>
            public AffineTransform Rcp { get; set; }

            public string LogInfo()
            {
                return $"{nameof(DrawerPosition)}={DrawerPosition}; " +
                       $"{nameof(FidSpacingInPixels)}={FidSpacingInPixels.ToString("0.000", CultureInfo.InvariantCulture)}; " +
                       $"{nameof(DotLocationOffset)}={DotLocationOffset}; {nameof(CanvasWidth)}={CanvasWidth}; " +
                       $"{nameof(Offsets)}={JoinValues(Offsets)}; {nameof(Rcp)}={Rcp?.LogInfo()}";
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// 2-D affine transform x' = A x + B y + Tx, y' = C x + D y + Ty. A new transform is the
        /// identity.
        /// </summary>
        [Serializable]
        public class AffineTransform
        {
            public float A { get; set; } = 1;
            public float B { get; set; }
            public float C { get; set; }
            public float D { get; set; } = 1;
            public float Tx { get; set; }
            public float Ty { get; set; }

            public AffineTransform()
            {
            }

            public AffineTransform(float a, float b, float c, float d, float tx, float ty)
            {
                A = a;
                B = b;
                C = c;
                D = d;
                Tx = tx;
                Ty = ty;
            }

            public AffineTransform(AffineTransform other)
                : this(other.A, other.B, other.C, other.D, other.Tx, other.Ty)
            {
            }

            /// <summary>Maps a point through the transform.</summary>
            public (double X, double Y) Apply(double x, double y)
            {
                return (A * x + B * y + Tx, C * x + D * y + Ty);
            }

            /// <summary>The transform that applies <paramref name="first"/> and then this one.</summary>
            public AffineTransform After(AffineTransform first)
            {
                return new AffineTransform(
                    A * first.A + B * first.C, A * first.B + B * first.D,
                    C * first.A + D * first.C, C * first.B + D * first.D,
                    A * first.Tx + B * first.Ty + Tx, C * first.Tx + D * first.Ty + Ty);
            }

            /// <summary>The transform that undoes this one; a degenerate transform has none.</summary>
            public AffineTransform Inverse()
            {
                double determinant = (double)A * D - (double)B * C;
                if (Math.Abs(determinant) < 1e-12)
                {
                    throw new InvalidOperationException("Affine transform cannot be inverted");
                }

                double a = D / determinant, b = -B / determinant, c = -C / determinant, d = A / determinant;
                return new AffineTransform((float)a, (float)b, (float)c, (float)d,
                    (float)(-(a * Tx + b * Ty)), (float)(-(c * Tx + d * Ty)));
            }

            public string LogInfo()
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "A={0:0.00000}; B={1:0.00000}; C={2:0.00000}; D={3:0.00000}; Tx={4:0.000}; Ty={5:0.000};",
                    A, B, C, D, Tx, Ty);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Little-endian reader over a reply payload.</summary>
        private class PayloadReader
        {
            private readonly byte[] mData;
            private int mIndex;

            public PayloadReader(byte[] data, int offset)
            {
                mData = data ?? throw new ArgumentNullException(nameof(data));
                mIndex = offset;
            }

            private void Require(int count)
            {
                if (mIndex + count > mData.Length)
                {
                    throw new ArgumentException($"Camera calibration data too short: {mData.Length} bytes, needs {mIndex + count}");
                }
            }

            public int ReadByte()
            {
                Require(1);
                return mData[mIndex++];
            }

            public int ReadUInt16()
            {
                Require(2);
                int value = mData[mIndex] | (mData[mIndex + 1] << 8);
                mIndex += 2;
                return value;
            }

            public int ReadInt16()
            {
                Require(2);
                int value = (short)(mData[mIndex] | (mData[mIndex + 1] << 8));
                mIndex += 2;
                return value;
            }

            public float ReadSingle()
            {
                Require(4);
                float value = BitConverter.ToSingle(mData, mIndex);
                mIndex += 4;
                return value;
            }
        }
    }
}
