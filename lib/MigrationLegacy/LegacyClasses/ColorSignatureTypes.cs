namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// Which signature a legacy colour belongs to: the empty pocket, or the tool present and seen
    /// from the left, centre or right of its position. Stored as the number in
    /// <see cref="Color.Type"/>.
    /// </summary>
    public enum ColorSignatureTypes
    {
        CANDIDATE_ABSENT = 0,
        CANDIDATE_PRESENT_LEFT = 1,
        CANDIDATE_PRESENT_CENTER = 2,
        CANDIDATE_PRESENT_RIGHT = 3
    }
}
