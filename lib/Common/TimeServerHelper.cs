using System;
using System.Net;
using System.Net.Sockets;

namespace Common
{
    /// <summary>Asks a time server (SNTP, RFC 4330, UDP port 123) for the time.</summary>
    public static class TimeServerHelper
    {
        public const int NTP_PORT = 123;
        public const int TIMEOUT_MILLISECONDS = 3000;

        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The server's time as local time (corrected by half the round trip); null when the
        /// server does not answer in time or answers as not synchronized. Throws when the host
        /// cannot be resolved or reached.
        /// </summary>
        public static DateTime? GetTimeServerTime(string server)
        {
            var request = new byte[48];
            request[0] = 0x1B; // leap indicator 0, version 3, mode 3 (client)

            using (var client = new UdpClient())
            {
                client.Client.ReceiveTimeout = TIMEOUT_MILLISECONDS;
                client.Client.SendTimeout = TIMEOUT_MILLISECONDS;
                client.Connect(server, NTP_PORT);
                DateTime sent = DateTime.UtcNow;
                client.Send(request, request.Length);

                byte[] reply;
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    reply = client.Receive(ref remote);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    Log.Write(Log.Type.Warning, $"Time server {server} did not answer in {TIMEOUT_MILLISECONDS} ms");
                    return null;
                }
                DateTime received = DateTime.UtcNow;

                if (reply.Length < 48 || (reply[0] & 0xC0) == 0xC0 || reply[1] == 0)
                {
                    Log.Write(Log.Type.Warning, $"Time server {server} is not synchronized");
                    return null;
                }

                ulong seconds = ReadUInt32(reply, 40);
                ulong fraction = ReadUInt32(reply, 44);
                double milliseconds = seconds * 1000.0 + fraction * 1000.0 / 0x100000000L;
                DateTime serverTime = NtpEpoch.AddMilliseconds(milliseconds) + TimeSpan.FromTicks((received - sent).Ticks / 2);
                return serverTime.ToLocalTime();
            }
        }

        //---------------------------------------------------------------------------------------------
        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }
    }
}
