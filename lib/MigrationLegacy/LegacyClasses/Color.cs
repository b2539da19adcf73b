namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// One colour of a region's trained signature: hue, saturation and intensity (0-255) and the
    /// share of the region's pixels that have it (Amount, a percentage). Type is the
    /// <see cref="ColorSignatureTypes"/> value of the signature the colour belongs to; a full
    /// signature has ten colours of one type.
    /// </summary>
    public class Color
    {
        public int ToolRegionId { get; set; }
        public int Type { get; set; }
        public int? Hue { get; set; }
        public int? Saturation { get; set; }
        public int? Intensity { get; set; }
        public int? Amount { get; set; }
    }
}
