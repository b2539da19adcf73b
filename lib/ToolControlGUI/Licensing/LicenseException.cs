using System;

namespace ToolControlGUI.Licensing
{
    /// <summary>A licence file was rejected; the message says why.</summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message)
            : base(message)
        {
        }
    }
}
