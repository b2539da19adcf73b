/*
 * Exposes a validity flag, integer image data with its resolution, display lines, a verified
 * summary and text for logging.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public interface IFinder
    {
        bool IsValid { get; }
        int[] ImageData { get; }
        Size Resolution { get; }
        List<string> DetailDisplays { get; }
        string VerifiedSummary { get; }
        string LogInfo();
    }
}
