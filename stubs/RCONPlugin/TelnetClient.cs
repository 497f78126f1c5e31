// Stand-in for AMP's RCONPlugin: a line-based telnet console client that answers the server's password prompt.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class TelnetClient : RconClient
    {
        private TcpClient tcp;
        private StreamReader reader;
        private StreamWriter writer;

        public TelnetClient(ILogger log) { }

        public override async Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "")
        {
            Disconnect();
            StartupCheck = false;
            var timeout = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
            timeout.CancelAfter(LoginTimeout);
            tcp = new TcpClient();
            await tcp.ConnectAsync(Address, Port, timeout.Token);
            reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };

            var text = "";
            while (text.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0)
            {
                text += await Read(timeout.Token) ?? throw new IOException("The server closed the connection.");
            }
            writer.WriteLine(Password);

            // A wrong password is answered with the prompt again (or a closed connection).
            string answer;
            do
            {
                answer = await Read(timeout.Token);
            } while (answer != null && answer.Trim().Length == 0);

            Connected = answer != null && answer.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0;
            StartupCheck = true;
            if (Connected)
            {
                OnReceived(new RconPacket(answer.Trim(), Encoding.UTF8.GetBytes(answer)));
                _ = ReadLoop(tcp, reader);
            }
        }

        public override Task SendMessage(string Message)
        {
            lock (this)
            {
                writer.WriteLine(Message);
            }
            return Task.CompletedTask;
        }

        public override void Disconnect()
        {
            Connected = false;
            tcp?.Close();
            tcp = null;
        }

        private async Task<string> Read(CancellationToken Cancel)
        {
            var buffer = new char[4096];
            int read = await reader.ReadAsync(buffer, Cancel);
            return read == 0 ? null : new string(buffer, 0, read);
        }

        private async Task ReadLoop(TcpClient Tcp, StreamReader Reader)
        {
            try
            {
                string line;
                while ((line = await Reader.ReadLineAsync()) != null)
                {
                    OnReceived(new RconPacket(line, Encoding.UTF8.GetBytes(line)));
                }
            }
            catch (Exception) { }

            if (Tcp == tcp)
            {
                Connected = false;
            }
        }
    }
}
