// Stand-in for AMP's RCONPlugin: a client for another AMP instance's console through AMP's JSON API (log in, send, poll updates).
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RCONPlugin
{
    public class AMPRconClient : RconClient
    {
        private HttpClient http;
        private string session;

        public bool SecureMode { get; set; }

        public override async Task Connect(IPAddress Address, int Port, string Password, CancellationToken Cancel, string Username = "")
        {
            Disconnect();
            StartupCheck = false;
            http = new HttpClient { BaseAddress = new Uri($"{(SecureMode ? "https" : "http")}://{Address}:{Port}/API/"), Timeout = LoginTimeout };
            var response = await http.SendAsync(Request("Core/Login", new { username = Username, password = Password, token = "", rememberMe = false }), Cancel);
            var login = JObject.Parse(await response.Content.ReadAsStringAsync(Cancel));
            session = (string)login["sessionID"];
            Connected = (bool?)login["success"] == true;
            StartupCheck = true;
            if (Connected)
            {
                _ = Poll(http);
            }
        }

        public override Task SendMessage(string Message)
        {
            http.Send(Request("Core/SendConsoleMessage", new { message = Message, SESSIONID = session })).Dispose();
            return Task.CompletedTask;
        }

        public override void Disconnect()
        {
            Connected = false;
            http?.Dispose();
            http = null;
        }

        private static HttpRequestMessage Request(string Method, object Args)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Method) { Content = new StringContent(JsonConvert.SerializeObject(Args), Encoding.UTF8, "application/json") };
            request.Headers.Accept.ParseAdd("application/json");
            return request;
        }

        private async Task Poll(HttpClient Http)
        {
            try
            {
                while (Http == http)
                {
                    var response = await Http.SendAsync(Request("Core/GetUpdates", new { SESSIONID = session }));
                    var updates = JObject.Parse(await response.Content.ReadAsStringAsync());
                    foreach (var entry in updates["ConsoleEntries"] ?? new JArray())
                    {
                        OnReceived(new RconPacket((string)entry["Contents"], Encoding.UTF8.GetBytes(entry.ToString(Formatting.None))));
                    }
                    await Task.Delay(1000);
                }
            }
            catch (Exception) { }

            if (Http == http)
            {
                Connected = false;
            }
        }
    }
}
