// Stand-in for the host's RCONPlugin: receives the log lines that a Source server sends over UDP (logaddress_add).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace RCONPlugin
{
    public class UDPlogger(IPAddress ip) : IDisposable
    {
        private UdpClient udp;

        public IPAddress ListeningIP => ip;
        public int ListeningPort { get; private set; }

        public event EventHandler<string> MessageReceived;

        // Takes a free UDP port on the address.
        public void Listen()
        {
            udp = new UdpClient(new IPEndPoint(ip, 0));
            ListeningPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            _ = Receive(udp);
        }

        private async Task Receive(UdpClient client)
        {
            try
            {
                while (true)
                {
                    var packet = Encoding.UTF8.GetString((await client.ReceiveAsync()).Buffer);
                    // A log packet: four 0xFF bytes, 'R' (or 'S' and the log secret), then the line.
                    MessageReceived?.Invoke(this, Regex.Replace(packet, @"^\uFFFD{4}(R|S\d*)", "").TrimEnd('\0', '\n', '\r'));
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
            }
        }

        public void Dispose() => udp?.Dispose();
    }
}
