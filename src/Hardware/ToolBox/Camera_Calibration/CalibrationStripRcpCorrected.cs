using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// A camera's full mapping onto the drawer canvas: its dewarp followed by its rotation
    /// correction (RCP), an affine transform from dewarped image space to canvas coordinates shared
    /// by all cameras of the box. While calibrating, <see cref="PatternToCanvas"/> also holds where
    /// calibration strip pattern positions (pattern index, row) land on the canvas, which later
    /// cameras of the strip are placed by; it is null for a mapping read back from a camera.
    /// </summary>
    public class CalibrationStripRcpCorrected
    {
        public CalibrationStripDewarpCorrected Dewarp { get; }

        public AffineTransform Rcp { get; private set; }

        public AffineTransform PatternToCanvas { get; internal set; }

        public int CameraId => Dewarp?.CameraId ?? 0;

        public CalibrationStripRcpCorrected(CalibrationStripDewarpCorrected dewarp, AffineTransform rcp)
        {
            Dewarp = dewarp;
            Rcp = rcp ?? new AffineTransform();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Canvas position of an image-space point of this camera.</summary>
        public (double X, double Y) ToCanvas(double imageX, double imageY)
        {
            var dewarped = Dewarp != null ? Dewarp.Dewarp(imageX, imageY) : (imageX, imageY);
            return Rcp.Apply(dewarped.Item1, dewarped.Item2);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes over the other camera's transforms (the same camera seen in another strip).</summary>
        public void LoadAffine(CalibrationStripRcpCorrected other)
        {
            Rcp = new AffineTransform(other.Rcp);
            PatternToCanvas = other.PatternToCanvas == null ? null : new AffineTransform(other.PatternToCanvas);
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Camera {CameraId}: Rcp {Rcp.LogInfo()} PatternToCanvas {PatternToCanvas?.LogInfo() ?? "none"}";
        }
    }
}
