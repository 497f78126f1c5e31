// Stand-in for AMP's RCONPlugin: a BattlEye RCON client (UDP), written from BattlEye's public protocol description.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class BattlEyePacket : IRconPacket
    {
        private readonly byte[] bytes;

        public BattlEyePacket(byte[] Bytes, string Body)
        {
            bytes = Bytes;
            this.Body = Body;
        }

        public string Body { get; }
        public byte[] GetBytes() => bytes;

        // 'B' 'E', the CRC32 of what follows (little-endian), 0xFF, then the payload.
        internal static byte[] Frame(byte[] Payload)
        {
            var data = new byte[Payload.Length + 7];
            data[0] = (byte)'B';
            data[1] = (byte)'E';
            data[6] = 0xFF;
            Payload.CopyTo(data, 7);

            uint crc = 0xFFFFFFFF;
            for (int i = 6; i < data.Length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            BitConverter.GetBytes(~crc).CopyTo(data, 2);
            return data;
        }
    }

    public class BattlEyeClient : RconClient
    {
        private UdpClient udp;
        private TaskCompletionSource<bool> login;
        private byte sequence;
        private string[] parts;

        public event EventHandler<BattlEyePacket> DataReceived;

        public BattlEyeClient(ILogger log) { }

        public override async Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "")
        {
            Disconnect();
            StartupCheck = false;
            udp = new UdpClient(Address.AddressFamily);
            udp.Connect(Address, Port);
            login = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ = ReadLoop(udp);
            udp.Send(BattlEyePacket.Frame([0x00, .. Encoding.UTF8.GetBytes(Password)]));
            Connected = await login.Task.WaitAsync(LoginTimeout, Cancel);
            StartupCheck = true;
            if (Connected)
            {
                _ = KeepAlive(udp);
            }
        }

        public override Task SendMessage(string Message)
        {
            lock (this)
            {
                udp.Send(BattlEyePacket.Frame([0x01, sequence++, .. Encoding.UTF8.GetBytes(Message)]));
            }
            return Task.CompletedTask;
        }

        public override void Disconnect()
        {
            Connected = false;
            udp?.Close();
            udp = null;
        }

        private async Task ReadLoop(UdpClient Udp)
        {
            var login = this.login; // this connection's login: a quick reconnect sets a new one while this loop ends
            try
            {
                while (true)
                {
                    var data = (await Udp.ReceiveAsync()).Buffer;
                    if (data.Length < 9 || data[0] != 'B' || data[1] != 'E')
                    {
                        continue;
                    }

                    switch (data[7])
                    {
                        case 0x00:
                            login.TrySetResult(data[8] == 0x01);
                            break;

                        case 0x01:
                            if (data.Length > 11 && data[9] == 0x00)
                            {
                                // One of several parts of a long answer: 0x00, part count, part index.
                                parts ??= new string[data[10]];
                                parts[data[11]] = Encoding.UTF8.GetString(data, 12, data.Length - 12);
                                if (parts.All(p => p != null))
                                {
                                    Raise(data, string.Concat(parts));
                                    parts = null;
                                }
                            }
                            else if (data.Length > 9)
                            {
                                Raise(data, Encoding.UTF8.GetString(data, 9, data.Length - 9));
                            }
                            break;

                        case 0x02:
                            Udp.Send(BattlEyePacket.Frame([0x02, data[8]]));
                            Raise(data, Encoding.UTF8.GetString(data, 9, data.Length - 9));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                login.TrySetException(ex);
            }

            if (Udp == udp)
            {
                Connected = false;
            }
        }

        // The server drops a client that sends nothing for 45 seconds.
        private async Task KeepAlive(UdpClient Udp)
        {
            while (true)
            {
                await Task.Delay(30000);
                if (Udp != udp)
                {
                    return;
                }
                await SendMessage(string.Empty);
            }
        }

        private void Raise(byte[] Data, string Body)
        {
            var packet = new BattlEyePacket(Data, Body);
            DataReceived?.Invoke(this, packet);
            OnReceived(packet);
        }
    }
}
