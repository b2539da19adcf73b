using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Common;

namespace ToolControlHardware
{
    /// <summary>
    /// Connects this machine to a Windows file share (a UNC folder such as \\172.17.2.1\c$\temp)
    /// with given credentials, and disconnects it, through the Windows networking API (mpr.dll).
    /// Used to copy firmware onto a board that exposes a share.
    /// </summary>
    public static class NetworkShare
    {
        private const int RESOURCETYPE_DISK = 1;
        private const int NO_ERROR = 0;
        private const int ERROR_NOT_CONNECTED = 2250;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Connects to the share as the given user. Throws Win32Exception when Windows refuses (bad
        /// credentials, unreachable host, or already connected as another user: disconnect first).
        /// </summary>
        public static void ConnectToShare(string uncPath, string userName, string password)
        {
            var resource = new NetResource { Type = RESOURCETYPE_DISK, RemoteName = uncPath.TrimEnd('\\') };
            int result = WNetAddConnection2(resource, password, userName, 0);
            if (result != NO_ERROR)
            {
                string hint = result == ERROR_SESSION_CREDENTIAL_CONFLICT ? " (already connected with other credentials)" : "";
                throw new Win32Exception(result, $"Could not connect to {uncPath}{hint}");
            }

            Log.Write($"Connected to share {uncPath}");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Disconnects from the share; <paramref name="force"/> also closes files still open on it. A
        /// share that is not connected is left as it is; any other failure is logged, not thrown, so a
        /// disconnect can always be called on the way out.
        /// </summary>
        public static void DisconnectFromShare(string uncPath, bool force = false)
        {
            int result = WNetCancelConnection2(uncPath.TrimEnd('\\'), 0, force);
            if (result != NO_ERROR && result != ERROR_NOT_CONNECTED)
            {
                Log.Write(Log.Type.Warning, $"Could not disconnect from share {uncPath}: {new Win32Exception(result).Message}");
            }
        }
    }
}
