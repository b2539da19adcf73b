// Stand-in for the Impinj Octane SDK (Impinj.OctaneSdk), which no package registry serves.
// Written only from how this program calls it (ImpinjTagReader.ReadTags): the tags a reader
// reports.

using System.Collections.Generic;

namespace Impinj.OctaneSdk
{
    /// <summary>
    /// One report of tags from a reader.
    /// </summary>
    public class TagReport
    {
        /// <summary>The tags in this report.</summary>
        public List<Tag> Tags { get; } = new List<Tag>();
    }

    /// <summary>
    /// One tag seen by a reader.
    /// </summary>
    public class Tag
    {
        /// <summary>Makes the tag with the given EPC.</summary>
        internal Tag(TagData epc)
        {
            Epc = epc;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The tag's EPC memory.</summary>
        public TagData Epc { get; }
    }

    /// <summary>
    /// Data read from a tag.
    /// </summary>
    public class TagData
    {
        private readonly string mHex;

        //----------------------------------------------------------------------------------------

        /// <summary>Makes the data from hexadecimal text; spaces are dropped, letters upper-cased.</summary>
        internal TagData(string hex)
        {
            mHex = (hex ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The data as upper-case hexadecimal text.</summary>
        public string ToHexString()
        {
            return mHex;
        }
    }
}
