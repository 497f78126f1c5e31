// Stand-in for AMP's RCONPlugin: a Quake rcon client (UDP out-of-band packets: 0xFFFFFFFF "rcon password command").
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class QuakeRconClient : RconClient
    {
        private UdpClient udp;
        private string password;
        private TaskCompletionSource<string> login;

        public QuakeRconClient(ILogger log) { }

        public override async Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "")
        {
            Disconnect();
            StartupCheck = false;
            password = Password;
            udp = new UdpClient(Address.AddressFamily);
            udp.Connect(Address, Port);
            login = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ = ReadLoop(udp);

            // Quake has no login: a harmless command tells whether the server takes the password.
            await SendMessage("echo");
            var answer = await login.Task.WaitAsync(LoginTimeout, Cancel);
            Connected = answer.IndexOf("bad rcon", StringComparison.OrdinalIgnoreCase) < 0 && answer.IndexOf("no rcon", StringComparison.OrdinalIgnoreCase) < 0;
            StartupCheck = true;
        }

        public override Task SendMessage(string Message)
        {
            udp.Send([0xFF, 0xFF, 0xFF, 0xFF, .. Encoding.UTF8.GetBytes($"rcon {password} {Message}")]);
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
                    if (data.Length < 4 || BitConverter.ToInt32(data, 0) != -1)
                    {
                        continue;
                    }

                    // Answers are 0xFFFFFFFF "print\n" and the text.
                    var text = Encoding.UTF8.GetString(data, 4, data.Length - 4);
                    text = (text.StartsWith("print\n") ? text.Substring(6) : text).TrimEnd('\n');
                    if (!login.TrySetResult(text))
                    {
                        OnReceived(new RconPacket(text, data));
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
    }
}
