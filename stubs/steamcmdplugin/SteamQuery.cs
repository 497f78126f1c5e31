// Stand-in for AMP's steamcmdplugin: the Steam query (A2S_INFO) server and client and the UDP packet waiter that universal sleep listens with.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace steamcmdplugin
{
    /// <summary>Listens on a UDP port from Init until Shutdown, handing each packet to OnPacket.</summary>
    public abstract class UdpListener
    {
        private readonly IPEndPoint endpoint;
        private readonly ILogger log;
        private UdpClient client;

        protected UdpListener(IPAddress Host, int Port, ILogger log)
        {
            endpoint = new IPEndPoint(Host, Port);
            this.log = log;
        }

        /// <summary>False when the port can't be bound.</summary>
        public bool Init()
        {
            try
            {
                client = new UdpClient(endpoint);
            }
            catch (SocketException ex)
            {
                log.Warning($"Unable to listen on UDP {endpoint}: {ex.Message}");
                return false;
            }
            _ = Listen(client);
            return true;
        }

        public void Shutdown()
        {
            client?.Dispose();
            client = null;
        }

        private async Task Listen(UdpClient udp)
        {
            while (true)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await udp.ReceiveAsync();
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
                {
                    if (udp != client) { return; }
                    continue;
                }
                await OnPacket(udp, packet);
            }
        }

        protected abstract Task OnPacket(UdpClient udp, UdpReceiveResult packet);
    }

    /// <summary>Raises UDPPacketReceived on any packet.</summary>
    public class UdpPacketWaiter : UdpListener
    {
        public UdpPacketWaiter(IPAddress Host, int Port, ILogger log) : base(Host, Port, log) { }

        public event EventHandler UDPPacketReceived;

        protected override Task OnPacket(UdpClient udp, UdpReceiveResult packet)
        {
            UDPPacketReceived?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }

    /// <summary>Answers A2S_INFO queries with responsedata (a server's whole A2S_INFO answer); raises PacketReceived on any packet, ServerQueryReceived on a query.</summary>
    public class SteamQueryServer : UdpListener
    {
        public byte[] responsedata;

        public SteamQueryServer(IPAddress Host, int Port, ILogger log) : base(Host, Port, log) { }

        public event EventHandler PacketReceived;
        public event EventHandler ServerQueryReceived;

        protected override async Task OnPacket(UdpClient udp, UdpReceiveResult packet)
        {
            bool query = SteamQueryClient.IsInfoRequest(packet.Buffer);
            if (query && responsedata != null)
            {
                try { await udp.SendAsync(responsedata, responsedata.Length, packet.RemoteEndPoint); }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException) { }
            }
            PacketReceived?.Invoke(this, EventArgs.Empty);
            if (query)
            {
                ServerQueryReceived?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public static class SteamQueryClient
    {
        private static readonly byte[] InfoRequest = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 }.Concat(Encoding.ASCII.GetBytes("Source Engine Query\0")).ToArray();
        private const byte ChallengeReply = 0x41;
        private const byte InfoReply = 0x49;

        /// <summary>A2S_INFO request, with or without the 4-byte challenge.</summary>
        internal static bool IsInfoRequest(byte[] packet) => packet.Length >= InfoRequest.Length && packet.Take(InfoRequest.Length).SequenceEqual(InfoRequest);

        /// <summary>The server's whole A2S_INFO answer (FF FF FF FF 49 ...), repeating the request with the challenge it asks for; null when no answer comes.</summary>
        public static async Task<byte[]> GetServerInfo(IPAddress Host, int Port)
        {
            using var udp = new UdpClient(Host.AddressFamily);
            var request = InfoRequest;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                await udp.SendAsync(request, request.Length, new IPEndPoint(Host, Port));
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                byte[] reply;
                try
                {
                    reply = (await udp.ReceiveAsync(timeout.Token)).Buffer;
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is SocketException)
                {
                    return null;
                }
                if (reply.Length >= 9 && reply[4] == ChallengeReply)
                {
                    request = InfoRequest.Concat(reply.Skip(5).Take(4)).ToArray();
                    continue;
                }
                return reply.Length > 5 && reply[4] == InfoReply ? reply : null;
            }
            return null;
        }
    }
}
