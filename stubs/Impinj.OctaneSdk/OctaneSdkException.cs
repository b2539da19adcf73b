// Stand-in for the Impinj Octane SDK (Impinj.OctaneSdk), which no package registry serves.
// Written only from how this program calls it (ImpinjTagReader.cs, ImpinjRfidDiagnosticsVM.cs,
// EmulatorRfidDiagnosticsVM.cs): the library's own exception, thrown when no reader answers and
// when a reader is used while not connected.

using System;

namespace Impinj.OctaneSdk
{
    /// <summary>
    /// A failure of the Octane SDK or of the reader it talks to.
    /// </summary>
    public class OctaneSdkException : Exception
    {
        /// <summary>Makes the exception with the given message.</summary>
        public OctaneSdkException(string message)
            : base(message)
        {
        }
    }
}
