// Stand-in for the host's RCONPlugin: remote console clients that speak each game's own protocol to the
// application, which is the game's own server.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using CoreRCON;
using Newtonsoft.Json;

namespace RCONPlugin
{
    public interface IRconPacket
    {
        string Body { get; }
    }

    public class RconPacket(string body) : IRconPacket
    {
        public string Body { get; } = body;
    }

    public interface IRconClient
    {
        bool Connected { get; }
        bool StartupCheck { get; }
        event EventHandler<IRconPacket> RConDataReceived;
        Task Connect(IPAddress ip, int port, string password, CancellationToken token);
        Task SendMessage(string command);
        void Disconnect();
    }

    public abstract class RconClientBase : IRconClient
    {
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

        public bool Connected { get; protected set; }
        public bool StartupCheck { get; private set; }
        public event EventHandler<IRconPacket> RConDataReceived;

        // Tries to log in until it has, or until the token is cancelled (then the wait throws TaskCanceledException).
        public async Task Connect(IPAddress ip, int port, string password, CancellationToken token)
        {
            while (!StartupCheck)
            {
                try
                {
                    await Login(ip, port, password);
                    Connected = StartupCheck = true;
                }
                catch (Exception e)
                {
                    ModuleShared.Utilities.DefaultLogger.Debug($"RCON login to {ip}:{port} failed: {e.Message}");
                    Disconnect();
                    await Task.Delay(RetryDelay, token);
                }
            }
        }

        protected abstract Task Login(IPAddress ip, int port, string password);

        // Sends nothing without a login; an error while sending is logged, not thrown.
        public async Task SendMessage(string command)
        {
            if (!Connected)
            {
                ModuleShared.Utilities.DefaultLogger.Warning($"RCON is not connected: '{command}' was not sent.");
                return;
            }
            try
            {
                await SendCommand(command);
            }
            catch (Exception e)
            {
                ModuleShared.Utilities.DefaultLogger.Warning($"RCON could not send '{command}': {e.Message}");
            }
        }

        protected abstract Task SendCommand(string command);

        public virtual void Disconnect()
        {
            Connected = StartupCheck = false;
        }

        // The server ended the current connection: log out, so that the next Connect logs in afresh.
        protected void Ended(bool isCurrent)
        {
            if (isCurrent)
            {
                Disconnect();
            }
        }

        protected void Received(string body)
        {
            if (!string.IsNullOrEmpty(body))
            {
                RConDataReceived?.Invoke(this, new RconPacket(body));
            }
        }
    }

    // Source RCON over TCP, spoken by CoreRCON in its plain mode: a server that doesn't mirror an empty packet
    // (as Minecraft's) still gets its answers read.
    public class SourceRconClient : RconClientBase
    {
        private RCON rcon;

        protected override async Task Login(IPAddress ip, int port, string password)
        {
            var connection = rcon = new RCON(ip, (ushort)port, password, 10000, false);
            connection.OnDisconnected += () => Ended(connection == rcon);
            await connection.ConnectAsync();
        }

        protected override async Task SendCommand(string command) => Received(await rcon.SendCommandAsync(command));

        public override void Disconnect()
        {
            base.Disconnect();
            var connection = rcon;
            rcon = null;
            try
            {
                connection?.Dispose();
            }
            catch (SocketException)
            {
                // CoreRCON shuts down the socket even when it never connected.
            }
        }
    }

    // Lines over TCP; the first line sent is the password, formatted by LoginFormat.
    public class TelnetClient : RconClientBase
    {
        private TcpClient tcp;
        private StreamWriter writer;

        public string LoginFormat { get; set; } = "{0}";

        protected override async Task Login(IPAddress ip, int port, string password)
        {
            tcp = new TcpClient(ip.AddressFamily);
            await tcp.ConnectAsync(ip, port);
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            await writer.WriteLineAsync(string.Format(LoginFormat, password));
            _ = ReadLines(tcp);
        }

        private async Task ReadLines(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream());
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    Received(line);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
            Ended(client == tcp);
        }

        protected override Task SendCommand(string command) => writer.WriteLineAsync(command);

        public override void Disconnect()
        {
            base.Disconnect();
            tcp?.Dispose();
        }
    }

    // The datagram clients: each request that login makes waits for the next reply; every other reply is received.
    public abstract class UdpRconClient : RconClientBase
    {
        private UdpClient udp;
        private TaskCompletionSource<byte[]> pending;

        protected string Password { get; private set; }

        protected override async Task Login(IPAddress ip, int port, string password)
        {
            Password = password;
            udp = new UdpClient(ip.AddressFamily);
            udp.Connect(ip, port);
            _ = Receive(udp);
            await LogIn();
        }

        protected abstract Task LogIn();

        protected async Task<byte[]> Request(byte[] packet)
        {
            pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            await Send(packet);
            if (await Task.WhenAny(pending.Task, Task.Delay(TimeSpan.FromSeconds(5))) != pending.Task)
            {
                throw new TimeoutException("The server did not answer.");
            }
            return pending.Task.Result;
        }

        protected async Task Send(byte[] packet) => await udp.SendAsync(packet);

        private async Task Receive(UdpClient client)
        {
            try
            {
                while (true)
                {
                    var data = (await client.ReceiveAsync()).Buffer;
                    if (pending?.TrySetResult(data) != true)
                    {
                        OnPacket(data);
                    }
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
            }
        }

        protected abstract void OnPacket(byte[] data);

        public override void Disconnect()
        {
            base.Disconnect();
            udp?.Dispose();
        }

        // Out-of-band packets of the Quake family: four 0xFF bytes, then text.
        protected static byte[] OutOfBand(string text) => Encoding.Latin1.GetBytes("\xFF\xFF\xFF\xFF" + text);

        protected static string Text(byte[] data) => Regex.Replace(Encoding.UTF8.GetString(data, 4, data.Length - 4), "^(print\n|l)", "").TrimEnd('\0', '\n');

        protected static byte[] CheckPassword(byte[] reply) =>
            Text(reply).Contains("Bad rcon_password") ? throw new UnauthorizedAccessException("Bad rcon_password.") : reply;
    }

    // Quake: "rcon PASSWORD COMMAND" out of band.
    public class QuakeRconClient : UdpRconClient
    {
        protected override async Task LogIn() => OnPacket(CheckPassword(await Request(OutOfBand($"rcon {Password} status"))));

        protected override Task SendCommand(string command) => Send(OutOfBand($"rcon {Password} {command}"));

        protected override void OnPacket(byte[] data) => Received(Text(data));
    }

    // GoldSrc: a challenge first, then "rcon CHALLENGE "PASSWORD" COMMAND" out of band.
    public class GoldSrcRconClient : UdpRconClient
    {
        private string challenge;

        protected override async Task LogIn()
        {
            challenge = Regex.Match(Text(await Request(OutOfBand("challenge rcon\n"))), @"challenge rcon (\d+)").Groups[1].Value;
            CheckPassword(await Request(Command("status")));
        }

        private byte[] Command(string command) => OutOfBand($"rcon {challenge} \"{Password}\" {command}\n");

        protected override Task SendCommand(string command) => Send(Command(command));

        protected override void OnPacket(byte[] data) => Received(Text(data));
    }

    // BattlEye RCon: "BE", the CRC32 of the rest, 0xFF, the packet type and its payload.
    public class BattlEyeClient : UdpRconClient
    {
        private const byte LoginPacket = 0x00, CommandPacket = 0x01, ServerMessagePacket = 0x02;
        // The server drops a client that sends no command packet for 45 seconds: an empty one keeps it logged in.
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);
        private byte sequence;
        private Timer keepAlive;

        protected override async Task LogIn()
        {
            var reply = await Request(Packet(LoginPacket, Encoding.ASCII.GetBytes(Password)));
            if (reply.Length < 9 || reply[7] != LoginPacket || reply[8] != 1)
            {
                throw new UnauthorizedAccessException("BattlEye login refused.");
            }
            keepAlive = new Timer(_ => _ = SendMessage(""), null, KeepAliveInterval, KeepAliveInterval);
        }

        public override void Disconnect()
        {
            keepAlive?.Dispose();
            base.Disconnect();
        }

        protected override Task SendCommand(string command) =>
            Send(Packet(CommandPacket, [sequence++, .. Encoding.UTF8.GetBytes(command)]));

        protected override void OnPacket(byte[] data)
        {
            if (data.Length < 9 || data[0] != 'B' || data[1] != 'E')
            {
                return;
            }
            var text = data.Length > 9 && data[9] == 0 && data[7] == CommandPacket ? data.AsSpan(12) : data.AsSpan(9);
            if (data[7] == ServerMessagePacket)
            {
                _ = Send(Packet(ServerMessagePacket, [data[8]]));
            }
            Received(Encoding.UTF8.GetString(text));
        }

        private static byte[] Packet(byte type, byte[] payload)
        {
            byte[] body = [0xFF, type, .. payload];
            return [(byte)'B', (byte)'E', .. BitConverter.GetBytes(Crc32(body)), .. body];
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return ~crc;
        }
    }

    // WebRcon: a WebSocket at ws://ip:port/password carrying JSON messages.
    public class WebRconClient : RconClientBase
    {
        private ClientWebSocket socket;
        private int identifier;

        private class WebRconMessage
        {
            public int Identifier { get; set; }
            public string Message { get; set; }
            public string Name { get; set; }
        }

        protected override async Task Login(IPAddress ip, int port, string password)
        {
            socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://{new IPEndPoint(ip, port)}/{Uri.EscapeDataString(password)}"), CancellationToken.None);
            _ = Receive(socket);
        }

        private async Task Receive(ClientWebSocket client)
        {
            var buffer = new byte[65536];
            try
            {
                while (client.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await client.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        Received(JsonConvert.DeserializeObject<WebRconMessage>(Encoding.UTF8.GetString(message.ToArray()))?.Message);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or JsonException)
            {
            }
            Ended(client == socket);
        }

        protected override Task SendCommand(string command)
        {
            var json = JsonConvert.SerializeObject(new WebRconMessage { Identifier = ++identifier, Message = command, Name = "WebRcon" });
            return socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public override void Disconnect()
        {
            base.Disconnect();
            socket?.Dispose();
        }
    }
}
