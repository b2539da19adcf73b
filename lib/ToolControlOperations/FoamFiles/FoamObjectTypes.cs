namespace ToolControlOperations.FoamFiles
{
    /// <summary>What an item of a foam file is; written by name in the file (see <see cref="FoamFileParser"/>).</summary>
    public enum FoamObjectTypes
    {
        /// <summary>Not given.</summary>
        None = 0,

        /// <summary>A tool pocket cut to the floor.</summary>
        Tool = 1,

        /// <summary>A tool pocket cut around its profile only: its foam plug must be taken out before training.</summary>
        ProfilePolygon = 2,

        /// <summary>A finger cut beside a pocket: the cameras watch it with the pocket, but it holds no tool.</summary>
        FingerCut = 3,

        /// <summary>A cut holding no tool (e.g. a label or a decoration); the cameras ignore it.</summary>
        Cut = 4,

        /// <summary>A stowage area for loose things; the cameras ignore it.</summary>
        Stow = 5
    }
}
