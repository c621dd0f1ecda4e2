// Stand-in for GuerrillaNtp (not served): an SNTP client (RFC 4330) over UDP, with the members the
// program calls: new NtpClient(host).Query().Now.
using System;
using System.Net.Sockets;

namespace GuerrillaNtp
{
    public class NtpClient
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string host;

        public NtpClient(string host)
        {
            this.host = host;
        }

        /// <summary>Asks the server once and returns the clock corrected by the measured offset.</summary>
        public NtpClock Query()
        {
            var request = new byte[48];
            request[0] = 0x1B; // leap 0, version 3, mode 3 (client)
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 3000;
                udp.Connect(host, 123);
                DateTime sent = DateTime.UtcNow;
                udp.Send(request, request.Length);
                var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                byte[] reply = udp.Receive(ref remote);
                DateTime received = DateTime.UtcNow;
                if (reply.Length < 48) throw new InvalidOperationException("Short NTP reply.");
                DateTime serverReceived = Timestamp(reply, 32), serverSent = Timestamp(reply, 40);
                TimeSpan offset = TimeSpan.FromTicks(((serverReceived - sent) + (serverSent - received)).Ticks / 2);
                return new NtpClock(offset);
            }
        }

        private static DateTime Timestamp(byte[] data, int at)
        {
            ulong seconds = (ulong)data[at] << 24 | (ulong)data[at + 1] << 16 | (ulong)data[at + 2] << 8 | data[at + 3];
            ulong fraction = (ulong)data[at + 4] << 24 | (ulong)data[at + 5] << 16 | (ulong)data[at + 6] << 8 | data[at + 7];
            return Epoch.AddTicks((long)seconds * TimeSpan.TicksPerSecond + (long)(fraction * TimeSpan.TicksPerSecond >> 32));
        }
    }

    /// <summary>The local clock corrected by the offset an NTP query measured.</summary>
    public class NtpClock
    {
        private readonly TimeSpan offset;

        public NtpClock(TimeSpan offset)
        {
            this.offset = offset;
        }

        public DateTimeOffset Now => DateTimeOffset.UtcNow + offset;
    }
}
