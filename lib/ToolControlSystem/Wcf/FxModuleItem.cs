using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One item of a tool return kiosk's door layout: its kind, its cell rectangle on the layout
    /// grid (columns and rows, rows counted from the top) and its latch address on the CBI board
    /// (-1 for items without a latch). Items are not changed after construction; a changed item
    /// is replaced by a new one.
    /// </summary>
    [DataContract]
    public class FxModuleItem
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The parameter names match the property names, so the JSON reader builds items through
        /// this constructor.
        /// </summary>
        public FxModuleItem(FxModuleItemTypes itemType, int x, int y, int width, int height, int address = -1)
        {
            ItemType = itemType;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Address = address;
        }

        [DataMember] public FxModuleItemTypes ItemType { get; private set; }
        /// <summary>Left column.</summary>
        [DataMember] public int X { get; private set; }
        /// <summary>Top row.</summary>
        [DataMember] public int Y { get; private set; }
        /// <summary>Width in columns.</summary>
        [DataMember] public int Width { get; private set; }
        /// <summary>Height in rows (rack units).</summary>
        [DataMember] public int Height { get; private set; }
        /// <summary>Latch address on the CBI board (1..126), or -1 for an item without a latch.</summary>
        [DataMember] public int Address { get; private set; }
    }
}
