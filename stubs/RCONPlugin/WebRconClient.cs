// Stand-in for AMP's RCONPlugin: a WebRcon client (Rust style: JSON over a WebSocket whose path is the password).
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RCONPlugin
{
    public class WebRconClient : RconClient
    {
        private ClientWebSocket socket;
        private int lastId;

        public WebRconClient(ILogger log) { }

        public override async Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "")
        {
            Disconnect();
            StartupCheck = false;
            socket = new ClientWebSocket();
            socket.Options.CollectHttpResponseDetails = true;
            try
            {
                await socket.ConnectAsync(new Uri($"ws://{Address}:{Port}/{Uri.EscapeDataString(Password)}"), Cancel);
            }
            catch (WebSocketException) when (socket.HttpStatusCode != 0)
            {
                // The server answered but would not open the socket: the password was refused.
                StartupCheck = true;
                return;
            }

            // Rust opens the socket, then closes it at once when the password is wrong.
            var reading = ReadLoop(socket);
            await Task.WhenAny(reading, Task.Delay(1000, Cancel));
            Connected = socket.State == WebSocketState.Open;
            StartupCheck = true;
        }

        public override Task SendMessage(string Message)
        {
            var json = JsonConvert.SerializeObject(new { Identifier = Interlocked.Increment(ref lastId), Message, Name = "WebRcon" });
            lock (this)
            {
                socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).UnwrapTask();
            }
            return Task.CompletedTask;
        }

        public override void Disconnect()
        {
            Connected = false;
            socket?.Abort();
            socket = null;
        }

        private async Task ReadLoop(ClientWebSocket Socket)
        {
            try
            {
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (true)
                {
                    var result = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        var bytes = message.ToArray();
                        message.SetLength(0);
                        OnReceived(new RconPacket((string)JObject.Parse(Encoding.UTF8.GetString(bytes))["Message"], bytes));
                    }
                }
            }
            catch (Exception) { }

            if (Socket == socket)
            {
                Connected = false;
            }
        }
    }
}
