using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>
    /// One item of a foam file: a pocket (or other cut) with its s-number, type, part number,
    /// description and silhouette. An item the parser could not read has a <see cref="Condition"/>
    /// saying why, and may have no silhouette. A legacy import adds the signature, tolerance and
    /// tool data found for the item's pocket.
    /// </summary>
    public class FoamFileItem
    {
        /// <summary>The pocket's number within the drawer's foam.</summary>
        public int SNumber { get; }
        public FoamObjectTypes Type { get; }
        public string PartNumber { get; }
        public string Description { get; }
        /// <summary>In foam points; null when the item could not be read.</summary>
        public SilData Silhouette { get; }
        /// <summary>Why the item could not be read; null when it was read.</summary>
        public ConditionInfo Condition { get; }

        public WcfPocketSignature ImportedSignature { get; set; }
        public int? ImportedTolerance { get; set; }
        public WcfTool ImportedToolData { get; set; }

        //---------------------------------------------------------------------------------------------
        internal FoamFileItem(int sNumber, FoamObjectTypes type, string partNumber, string description, SilData silhouette, ConditionInfo condition = null)
        {
            SNumber = sNumber;
            Type = type;
            PartNumber = partNumber;
            Description = description;
            Silhouette = silhouette;
            Condition = condition;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the item is a tool pocket (a tool lives there).</summary>
        public bool IsToolType()
        {
            return Type == FoamObjectTypes.Tool || Type == FoamObjectTypes.ProfilePolygon;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the cameras watch the item: tool pockets and finger cuts.</summary>
        public bool IsSentToCameras()
        {
            return IsToolType() || Type == FoamObjectTypes.FingerCut;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Whether the other item is the same pocket: same type, part number and silhouette (place,
        /// size and strips). The s-number may differ.
        /// </summary>
        public bool IsMatch(FoamFileItem other)
        {
            if (other == null || other.Type != Type || other.PartNumber != PartNumber)
            {
                return false;
            }
            SilData mine = Silhouette;
            SilData theirs = other.Silhouette;
            if (mine == null || theirs == null)
            {
                return false;
            }
            if (mine.Ulc != theirs.Ulc || mine.Width != theirs.Width || mine.Height != theirs.Height)
            {
                return false;
            }
            for (int row = 0; row < mine.Height; row++)
            {
                if (!System.Linq.Enumerable.SequenceEqual(mine.RunCodes[row], theirs.RunCodes[row]))
                {
                    return false;
                }
            }
            return true;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Foam item S{SNumber} {Type} {PartNumber} '{Description}'"
                   + (Silhouette != null ? $" at ({Silhouette.Ulc.X},{Silhouette.Ulc.Y}) {Silhouette.Width}x{Silhouette.Height}" : "")
                   + (Condition != null ? $" [{Condition.LogInfo()}]" : "");
        }
    }
}
