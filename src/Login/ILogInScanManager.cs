using System;
using System.Collections.Generic;

namespace ToolControlDevice.Login
{
    /// <summary>
    /// Manages listening for employee IDs and requests for users logins (i.e. credentials for doing certain tasks). Used only the StateManager 
    /// that is running the hardware.
    /// </summary>
    public interface ILogInScanManager : IDisposable
    {
        /// <summary>
        /// Keeps track of objects this manager creates to listen for events. This saves tracking needed during shutdown.
        /// </summary>
        List<IDisposable> ListenerList { get; }
    }
}
