using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Common;
using ToolControlGUI.Diagnostics;
using ToolControlSystem.Enums;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Network tests of the way to the service, each reported on a diagnostics monitor: an ICMP
    /// ping of the host and a TCP connect to the service's port. Each test finishes its monitor
    /// (Normal, or the failure's condition with what went wrong) and answers whether it passed.
    /// </summary>
    public static class ServiceConnectionDiagnostics
    {
        /// <summary>How long the ICMP ping waits for its reply.</summary>
        public const int PING_TIMEOUT_MILLISECONDS = 4000;

        //---------------------------------------------------------------------------------------------
        /// <summary>Sends one ICMP echo to the host; passes when it is answered.</summary>
        public static bool PingTest(string host, DiagnosticTestMonitor monitor)
        {
            monitor.UpdateDetails($"PING {host}");
            try
            {
                using (var ping = new Ping())
                {
                    PingReply reply = ping.Send(host, PING_TIMEOUT_MILLISECONDS);
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        monitor.Finish(ConditionCodes.Normal, $"{reply.Address}: {reply.RoundtripTime} ms", true);
                        return true;
                    }
                    Log.Write(Log.Type.Warning, $"Ping of {host}: {reply?.Status}");
                    monitor.Finish(ConditionCodes.DeviceConnectionError, $"{host}: {reply?.Status}", true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Warning, $"Ping of {host} failed: {ex.Message}");
                monitor.Finish(ConditionCodes.DeviceConnectionError, $"{host}: {(ex.InnerException ?? ex).Message}", true);
                return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Opens (and closes) a TCP connection to the host's port; passes when it is accepted
        /// within <paramref name="timeoutMilliseconds"/>.
        /// </summary>
        public static bool TcpPingTest(string host, int port, DiagnosticTestMonitor monitor, int timeoutMilliseconds)
        {
            monitor.UpdateDetails($"TCP {host}:{port}");
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, port);
                    if (!connect.Wait(timeoutMilliseconds))
                    {
                        Log.Write(Log.Type.Warning, $"TCP ping of {host}:{port} timed out after {timeoutMilliseconds} ms");
                        monitor.Finish(ConditionCodes.ServerEndpointConnectionFailure, $"{host}:{port}: timed out ({timeoutMilliseconds} ms)", true);
                        return false;
                    }
                    monitor.Finish(ConditionCodes.Normal, $"{host}:{port}: {stopwatch.ElapsedMilliseconds} ms", true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Exception cause = ex is AggregateException aggregate && aggregate.InnerException != null ? aggregate.InnerException : ex;
                Log.Write(Log.Type.Warning, $"TCP ping of {host}:{port} failed: {cause.Message}");
                monitor.Finish(ConditionCodes.ServerEndpointConnectionFailure, $"{host}:{port}: {cause.Message}", true);
                return false;
            }
        }
    }
}
