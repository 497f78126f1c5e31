// Stand-in for AMP's RCONPlugin: a Source RCON client (TCP), written from Valve's public protocol description.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconPacket : IRconPacket
    {
        // 2 is both SERVERDATA_EXECCOMMAND (to the server) and SERVERDATA_AUTH_RESPONSE (from it).
        public enum PacketType { Response = 0, ServerResponse = 2, Login = 3 }

        public SourceRconPacket(PacketType Type, string Body)
        {
            this.Type = Type;
            this.Body = Body;
        }

        internal SourceRconPacket(byte[] Data)
        {
            Id = BitConverter.ToInt32(Data, 4);
            Type = (PacketType)BitConverter.ToInt32(Data, 8);
            Body = Encoding.UTF8.GetString(Data, 12, Data.Length - 14);
        }

        public int Id { get; set; }
        public PacketType Type { get; }
        public string Body { get; }

        public byte[] GetBytes()
        {
            var body = Encoding.UTF8.GetBytes(Body);
            var data = new byte[body.Length + 14];
            BitConverter.GetBytes(body.Length + 10).CopyTo(data, 0);
            BitConverter.GetBytes(Id).CopyTo(data, 4);
            BitConverter.GetBytes((int)Type).CopyTo(data, 8);
            body.CopyTo(data, 12);
            return data;
        }
    }

    public class SourceRconClient : RconClient
    {
        private TcpClient tcp;
        private int lastId;
        private TaskCompletionSource<bool> login;
        private readonly ConcurrentDictionary<int, (TaskCompletionSource<SourceRconPacket> Answer, bool RaiseEvent)> waiting = new();

        public SourceRconClient(ILogger log) { }

        public override async Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "")
        {
            Disconnect();
            StartupCheck = false;
            tcp = new TcpClient();
            await tcp.ConnectAsync(Address, Port, Cancel);
            login = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ = ReadLoop(tcp);
            Write(new SourceRconPacket(SourceRconPacket.PacketType.Login, Password));
            Connected = await login.Task.WaitAsync(LoginTimeout, Cancel);
            StartupCheck = true;
        }

        // Sends the packet and gives back the server's answer to it; RaiseEvent says whether RConDataReceived sees the answer too.
        public Task<SourceRconPacket> SendMessage(SourceRconPacket Packet, bool RaiseEvent)
        {
            var answer = new TaskCompletionSource<SourceRconPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            Packet.Id = Interlocked.Increment(ref lastId);
            waiting[Packet.Id] = (answer, RaiseEvent);
            Write(Packet);
            return answer.Task;
        }

        public override Task SendMessage(string Message)
        {
            Write(new SourceRconPacket(SourceRconPacket.PacketType.ServerResponse, Message));
            return Task.CompletedTask;
        }

        public override void Disconnect()
        {
            Connected = false;
            tcp?.Close();
            tcp = null;
        }

        private void Write(SourceRconPacket Packet)
        {
            if (Packet.Id == 0)
            {
                Packet.Id = Interlocked.Increment(ref lastId);
            }

            lock (this)
            {
                tcp.GetStream().Write(Packet.GetBytes());
            }
        }

        private async Task ReadLoop(TcpClient Tcp)
        {
            var login = this.login; // this connection's login: a quick reconnect sets a new one while this loop ends
            try
            {
                var stream = Tcp.GetStream();
                var size = new byte[4];
                while (true)
                {
                    await stream.ReadExactlyAsync(size);
                    var data = new byte[4 + BitConverter.ToInt32(size)];
                    size.CopyTo(data, 0);
                    await stream.ReadExactlyAsync(data, 4, data.Length - 4);
                    var packet = new SourceRconPacket(data);

                    if (!login.Task.IsCompleted)
                    {
                        // An empty response comes first, then the answer: its id is -1 when the password is wrong.
                        if (packet.Type == SourceRconPacket.PacketType.ServerResponse)
                        {
                            login.TrySetResult(packet.Id != -1);
                        }
                        continue;
                    }

                    if (waiting.TryRemove(packet.Id, out var wait))
                    {
                        wait.Answer.TrySetResult(packet);
                        if (!wait.RaiseEvent)
                        {
                            continue;
                        }
                    }

                    OnReceived(packet);
                }
            }
            catch (Exception ex)
            {
                login.TrySetException(new IOException("The server closed the connection.", ex));
                foreach (var wait in waiting.Values)
                {
                    wait.Answer.TrySetException(new IOException("The server closed the connection.", ex));
                }
                waiting.Clear();
            }

            if (Tcp == tcp)
            {
                Connected = false;
            }
        }
    }
}
