/*
 * Holds one drawer's signatures and tag regions combined from all cameras. The drawer is fixed at
 * construction, and the aggregator fills both lists; the signature list is pre-sized for 512
 * entries.
 */
using System.Collections.Generic;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class ToolDetectionSummaryData
    {
        public int Drawer { get; }
        public List<SignatureData> Signatures;
        public List<TagRegionData> TagData;

        public ToolDetectionSummaryData(int drawer)
        {
            Drawer = drawer;
            Signatures = new List<SignatureData>(512);
            TagData = new List<TagRegionData>();
        }

    }
}
