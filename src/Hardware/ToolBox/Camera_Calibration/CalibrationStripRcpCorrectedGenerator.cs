/*
 * Creates the Rcp correction for every camera of a calibration strip. Each correction is either
 * chained from a reference result computed on the strip's first camera or loaded from a supplied
 * array of affine transforms. In the two-strip path, the left strip's pad result is also passed
 * into each right-strip camera.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.CameraBoard;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public static class CalibrationStripRcpCorrectedGenerator
    {
        public static void CalibrationStripRcpCorrecteds_OneStrip(List<CalibrationStripCorrections> strip, CameraCalibrationData.AffineTransform[] rcpOverride = null)
        {
            if (rcpOverride == null)
            {
                var first = strip.First().CreateRcp();
                // Each remaining camera gets the first camera's result, so all corrections in the
                // strip share that reference.
                foreach (var cal in strip.Skip(1)) {  cal.CreateRcp(first); }
            }
            else
            {
                // Only the first four entries of the strip and of the override array are used;
                // fewer than four throws.
                for (var i = 0; i < 4; i++)
                    strip[i].CreateRcp(rcpOverride[i]);                
            }
        }

        public static void CalibrationStripRcpCorrecteds_TwoStrips(List<CalibrationStripCorrections> leftStrip, List<CalibrationStripCorrections> rightStrip, CameraCalibrationData.AffineTransform[] rcpOverride = null)
        {
            if (rcpOverride != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    leftStrip[i].CreateRcp(rcpOverride[i]);
                    // The right camera's transform is read at an offset equal to the first
                    // right-strip camera id.
                    var r = rcpOverride[i + CalibrationConstants.CAL_STRIP_RIGHT.CameraIds.First()];
                    rightStrip[i].CreateRcp(r);
                }
            }
            else
            {
                var leftRcpCorr = leftStrip[0].CreateRcp();
                leftStrip[1].CreateRcp(leftRcpCorr);
                var padRcpCorr = leftStrip[2].CreateRcp(leftRcpCorr);
                leftStrip[3].CreateRcp(leftRcpCorr);
                var rightRcpCorr = rightStrip[0].CreateRcp();
                rightStrip[1].CreateRcp(rightRcpCorr, padRcpCorr);
                rightStrip[2].CreateRcp(rightRcpCorr, padRcpCorr);
                rightStrip[3].CreateRcp(rightRcpCorr, padRcpCorr);
                // After the right cameras have used both results, the right reference takes the
                // pad's affine.
                rightRcpCorr.LoadAffine(padRcpCorr);
            }
        }
    }

}
