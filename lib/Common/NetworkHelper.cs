using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Common
{
    /// <summary>
    /// The device's network state for the log and the IT menus, read from the Windows tools
    /// ipconfig and netsh; and whether an address is this machine's own.
    /// </summary>
    public static class NetworkHelper
    {
        private const int COMMAND_TIMEOUT_MS = 15000;

        //---------------------------------------------------------------------------------------------
        /// <summary>The output of "ipconfig /all", or why it could not be had.</summary>
        public static string GetIpConfigOutput()
        {
            return RunNetworkCommand("ipconfig", "/all");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The output of "netsh wlan show interfaces", or why it could not be had.</summary>
        public static string GetWirelessConfigOutput()
        {
            return RunNetworkCommand("netsh", "wlan show interfaces");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when the host of the URL (or the host name or address given as is) is this machine:
        /// a loopback address or an address of one of its network interfaces. A host that does not
        /// resolve is not local.
        /// </summary>
        public static bool IsLocalIpAddress(string urlOrHost)
        {
            if (string.IsNullOrWhiteSpace(urlOrHost))
            {
                return false;
            }

            string host = Uri.TryCreate(urlOrHost, UriKind.Absolute, out Uri uri) && !string.IsNullOrEmpty(uri.Host)
                ? uri.Host
                : urlOrHost.Trim();

            try
            {
                IPAddress[] hostAddresses = IPAddress.TryParse(host.Trim('[', ']'), out IPAddress parsed)
                    ? new[] { parsed }
                    : Dns.GetHostAddresses(host);

                if (hostAddresses.Any(IPAddress.IsLoopback))
                {
                    return true;
                }

                var localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                                                     .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                                                     .Select(a => a.Address)
                                                     .ToList();
                return hostAddresses.Any(localAddresses.Contains);
            }
            catch (Exception ex) when (ex is SocketException || ex is ArgumentException || ex is NetworkInformationException)
            {
                Log.Write(Log.Type.Warning, $"Could not tell whether {urlOrHost} is local: {ex.Message}");
                return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        private static string RunNetworkCommand(string program, string arguments)
        {
            string commandLine = program + " " + arguments;
            try
            {
                ExternalProgram.Result result = ExternalProgram.Run(program, arguments, COMMAND_TIMEOUT_MS);
                if (result.ExitCode is null)
                {
                    return $"{commandLine} did not finish within {COMMAND_TIMEOUT_MS / 1000} s{Environment.NewLine}{result.Output}";
                }

                string text = result.Output;
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    text += Environment.NewLine + result.Error;
                }
                return result.ExitCode == 0 ? text : $"{commandLine} exited with code {result.ExitCode}{Environment.NewLine}{text}";
            }
            catch (Win32Exception ex)
            {
                // The program does not exist here (e.g. not on Windows) or cannot be started.
                return $"{commandLine} could not run: {ex.Message}";
            }
            catch (Exception ex)
            {
                return $"{commandLine} failed: {ex.Message}";
            }
        }
    }
}
