/*
 * Holds one camera region's color tag before and after a change, together with the pocket ROI,
 * master tool and tool it belongs to, and derives from the two tags whether one was added,
 * removed, updated or left unchanged.
 */
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public class ColorTagChangeInfo
    {
        public bool TagRemoved => TagWas.HasValue && !TagIs.HasValue;
        public bool TagAdded => TagIs.HasValue && !TagWas.HasValue;

        public bool TagUpdated => TagIs.HasValue && TagWas.HasValue && TagIs.Value != TagWas.Value;
        /// <summary>
        /// Null counts as -1, so two nulls mean no change; a tag of -1 against null also compares
        /// equal.
        /// </summary>
        public bool IsNoChanges => (TagIs ?? -1) == (TagWas ?? -1);

        public int CameraRegionId;
        public WcfRoi PocketRoi;
        public WcfMasterTool MasterTool;
        public WcfTool ToolInfo;
        public int? TagWas;
        public int? TagIs;
        public ColorTagChangeUserOptions UserSelectedOption;
        public bool HasSwapCandidate { get; set; } = false;

        public ColorTagChangeInfo(int cameraRegionId, int? tagWas, int? tagIs, WcfRoi pocketRoi, WcfMasterTool masterTool, WcfTool toolInfo)
        {
            CameraRegionId = cameraRegionId;
            TagIs = tagIs;
            TagWas = tagWas;
            PocketRoi = pocketRoi;
            MasterTool = masterTool;
            ToolInfo = toolInfo;
        }

        /// <summary>
        /// Trades TagIs, ToolInfo and PocketRoi with swapTarget, while TagWas, CameraRegionId and
        /// MasterTool stay with each object, so each region keeps its old tag but takes the other's
        /// new state.
        /// </summary>
        public void ExchangeForTagSwap(ColorTagChangeInfo swapTarget)
        {
            var tempTagIs = swapTarget.TagIs;
            var tempToolInfo = swapTarget.ToolInfo;
            var tempPocketRoi = swapTarget.PocketRoi;

            swapTarget.TagIs = this.TagIs;
            swapTarget.ToolInfo = this.ToolInfo;
            swapTarget.PocketRoi = this.PocketRoi;

            this.TagIs = tempTagIs;
            this.ToolInfo = tempToolInfo;
            this.PocketRoi = tempPocketRoi;
        }

        public string LogInfo()
        {
            return $"ColorTagChange: {TagWas} => {TagIs} HasSwap:{HasSwapCandidate} Option: {UserSelectedOption.ToString()} ToolID: {ToolInfo.ID} CamRegionID: {CameraRegionId}, PN: {MasterTool.PartNumber} DESC: {MasterTool.Description}";
        }
    }
}
