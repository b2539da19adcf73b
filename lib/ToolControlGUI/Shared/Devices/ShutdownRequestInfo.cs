using System;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared.Devices
{
    /// <summary>
    /// A request to shut the device down (published with <see cref="ShutdownRequestEvent"/>): how,
    /// who asked, the software version an update goes to, whether the hardware may skip waiting for
    /// the user to log out, and what to call once a Custom shutdown is done.
    /// </summary>
    public class ShutdownRequestInfo
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="shutdownMode">What the shutdown does.</param>
        /// <param name="source">Who asked, for the log.</param>
        /// <param name="softwareUpdateVersion">The version an update installs.</param>
        /// <param name="doNotWaitForLogout">True lets the hardware shut down without waiting for a logout.</param>
        /// <param name="shutdownCompleteCallback">Called when a Custom shutdown has finished.</param>
        public ShutdownRequestInfo(ShutdownTypes shutdownMode, string source, string softwareUpdateVersion = null,
            bool doNotWaitForLogout = false, Action shutdownCompleteCallback = null)
        {
            ShutdownMode = shutdownMode;
            Source = source;
            SoftwareUpdateVersion = softwareUpdateVersion;
            DoNotWaitForLogout = doNotWaitForLogout;
            ShutdownCompleteCallback = shutdownCompleteCallback;
        }

        public ShutdownTypes ShutdownMode { get; }

        public string Source { get; }

        public string SoftwareUpdateVersion { get; }

        public bool DoNotWaitForLogout { get; }

        public Action ShutdownCompleteCallback { get; }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Shutdown request {ShutdownMode} from {Source}" +
                (SoftwareUpdateVersion == null ? "" : $", version {SoftwareUpdateVersion}") +
                $", do not wait for logout: {DoNotWaitForLogout}" +
                (ShutdownCompleteCallback == null ? "" : ", with completion callback");
        }
    }
}
