// Stand-in for the host's steamcmdplugin: the Steam server query (A2S_INFO) client and server, and the UDP packet
// waiter that universal sleep listens with.
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModuleShared;

namespace steamcmdplugin
{
    public static class SteamQueryClient
    {
        internal static readonly byte[] InfoQuery = Encoding.Latin1.GetBytes("\xFF\xFF\xFF\xFFTSource Engine Query\0");
        private const byte ChallengeReply = 0x41;

        // The server's A2S_INFO reply, or null when it does not answer in time.
        public static async Task<byte[]> GetServerInfo(IPAddress ip, int port)
        {
            using var udp = new UdpClient(ip.AddressFamily);
            udp.Connect(ip, port);
            var query = InfoQuery;
            try
            {
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    await udp.SendAsync(query);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    var reply = (await udp.ReceiveAsync(timeout.Token)).Buffer;
                    if (reply.Length < 9 || reply[4] != ChallengeReply)
                    {
                        return reply;
                    }
                    query = InfoQuery.Concat(reply.Skip(5)).ToArray();
                }
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException)
            {
            }
            return null;
        }
    }

    public class UdpPacketWaiter(IPAddress ip, int port, ILogger log)
    {
        private UdpClient udp;

        public event EventHandler<EventArgs> UDPPacketReceived;

        // Binds the port; false when it can't.
        public bool Init()
        {
            try
            {
                udp = new UdpClient(new IPEndPoint(ip, port));
            }
            catch (SocketException e)
            {
                log.Warning($"Unable to listen on UDP {ip}:{port}: {e.Message}");
                return false;
            }
            _ = Receive(udp);
            return true;
        }

        private async Task Receive(UdpClient client)
        {
            try
            {
                while (true)
                {
                    OnPacket(client, await client.ReceiveAsync());
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
                // Shut down.
            }
        }

        protected virtual void OnPacket(UdpClient client, UdpReceiveResult packet) => UDPPacketReceived?.Invoke(this, EventArgs.Empty);

        public void Shutdown()
        {
            udp?.Dispose();
            udp = null;
        }
    }

    // Answers A2S_INFO queries with the reply that the real server gave while it ran.
    public class SteamQueryServer(IPAddress ip, int port, ILogger log) : UdpPacketWaiter(ip, port, log)
    {
        public byte[] responsedata;

        public event EventHandler<EventArgs> PacketReceived;
        public event EventHandler<EventArgs> ServerQueryReceived;

        protected override void OnPacket(UdpClient client, UdpReceiveResult packet)
        {
            var isQuery = packet.Buffer.AsSpan().StartsWith(SteamQueryClient.InfoQuery);
            if (isQuery && responsedata != null)
            {
                client.Send(responsedata, responsedata.Length, packet.RemoteEndPoint);
            }
            PacketReceived?.Invoke(this, EventArgs.Empty);
            if (isQuery)
            {
                ServerQueryReceived?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
