using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Works out where each camera's part of a drawer canvas starts. The canvas origin lies one fid
    /// spacing left of the drawer's dot location (the position strip centre, a column of the first
    /// camera's view); a camera's offset is the canvas column its view's left edge maps to, at the
    /// middle row of the view.
    /// </summary>
    public static class CalibrationStripCanvasOffsetsGenerator
    {
        /// <summary>Fid spacings between the canvas origin and the dot location.</summary>
        public const double DOT_LOCATION_MARGIN_FIDS = 1.0;

        //---------------------------------------------------------------------------------------------
        /// <param name="cameras">Mapping of every camera, camera 1 first; each needs its dewarp (for its view origin).</param>
        /// <param name="dotLocationInViewSpace">Drawer dot location, a column of camera 1's view.</param>
        /// <param name="fidSpacing">Fid spacing on the canvas.</param>
        public static List<int> GetCanvasOffsets(IList<CalibrationStripRcpCorrected> cameras, int dotLocationInViewSpace, double fidSpacing)
        {
            if (cameras == null || cameras.Count == 0 || cameras.Any(c => c?.Dewarp == null))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ProcessingFailure, ConditionLocations.PositionStripCorrectedFailure,
                    "camera dewarp data missing for canvas offsets"));
            }

            var first = cameras[0];
            double middleRow = first.Dewarp.ViewOrigin.Y + CalibrationConstants.VIEW_ROW_COUNT / 2.0;
            double canvasDot = first.ToCanvas(first.Dewarp.ViewOrigin.X + dotLocationInViewSpace, middleRow).X;
            double canvasOrigin = canvasDot - DOT_LOCATION_MARGIN_FIDS * fidSpacing;

            return cameras.Select(camera =>
                    (int)Math.Round(camera.ToCanvas(camera.Dewarp.ViewOrigin.X,
                        camera.Dewarp.ViewOrigin.Y + CalibrationConstants.VIEW_ROW_COUNT / 2.0).X - canvasOrigin))
                .ToList();
        }
    }
}
