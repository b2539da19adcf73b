namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// What tool detection needs about a pocket besides its signature: the pocket id, the part
    /// number of its foam item and the tolerance to detect with (an offset of -10..10 around the
    /// standard 25, see PocketStateDetection). Filled by PocketSignaturesDb.RefreshCache; not stored.
    /// </summary>
    public class PocketDetectionCache
    {
        public int PocketID { get; }
        public string PartNumber { get; set; }
        public int Tolerance { get; set; }

        //---------------------------------------------------------------------------------------------
        public PocketDetectionCache(int pocketId)
        {
            PocketID = pocketId;
        }
    }
}
