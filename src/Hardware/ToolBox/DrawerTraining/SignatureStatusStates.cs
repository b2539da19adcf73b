using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// The state of the sampling process - only "valid" is successful.  Everything else shows a list of reasons something isn't correct.
    /// </summary>
    [System.Flags]
    public enum SignatureStatusStates
    {
        /// <summary>
        /// The sample is valid.
        /// </summary>
        Valid = 0,
        /// <summary>
        /// Too many absent tools
        /// </summary>
        MissingAbsentSigs = 1,
        /// <summary>
        /// Too many present tools
        /// </summary>
        MissingPresentSigs = 1 << 1,
        /// <summary>
        /// A tool has the same color tag as another.
        /// </summary>
        Invalid = 1 << 2,
        /// <summary>
        /// The signatures are completely missing.
        /// </summary>
        CompletelyMissing = 1 << 3
    }
}
